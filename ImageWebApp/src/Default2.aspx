<%@ Page Title="运单图片列表" Language="C#" MasterPageFile="~/src/Style1.Master" AutoEventWireup="true" Inherits="ImageWebApp.Default2" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:DataList ID="imagesList" runat="server">
        <HeaderTemplate>运单号 | 图片类型 | 扫描站点 | 上传时间</HeaderTemplate>
        <ItemTemplate>
            <%# Eval("Awb") %> | <%# Eval("ImageType") %> | <%# Eval("ScanStation") %> | <%# Eval("UploadDtm", "{0:yyyy-MM-dd HH:mm:ss}") %>
            | <a href="ImageHandler.ashx?fn=<%# Eval("FileName").ToString().Replace("\\", "/") %>" target="_blank">图片</a>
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
