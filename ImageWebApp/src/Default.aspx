<%@ Page Title="运单图片查询" Language="C#" MasterPageFile="~/src/Style1.Master" AutoEventWireup="true" Inherits="ImageWebApp.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:DataList ID="imagesList" runat="server" RepeatColumns="3" RepeatDirection="Horizontal">
        <ItemTemplate>
            <img src="ImageHandler.ashx?fn=<%# Eval("FileName").ToString().Replace("\\", "/") %>" width="300" alt="" /><br />
            <%# Eval("Awb") %> <%# Eval("ImageType") %>
        </ItemTemplate>
    </asp:DataList>
    <div id="divPaging">
        每页<asp:Label ID="lblPerPage" runat="server"></asp:Label>条，共<asp:Label ID="lblTotalRecord" runat="server"></asp:Label>条记录
        <asp:LinkButton ID="lbtnPrev" runat="server" OnClick="lbtnPrev_Click">上一页</asp:LinkButton>
        <asp:LinkButton ID="lbtnNext" runat="server" OnClick="lbtnNext_Click">下一页</asp:LinkButton>
        第<asp:TextBox ID="txtCurrent" runat="server" Width="40px"></asp:TextBox><asp:Label ID="Label1" runat="server" Text="页，共"></asp:Label><asp:Label ID="lblTotal" runat="server"></asp:Label>页
        <asp:LinkButton ID="lbtnGo" runat="server" OnClick="lbtnGo_Click">跳转</asp:LinkButton>
    </div>
</asp:Content>
