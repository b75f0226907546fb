<%@ Page Language="C#" AutoEventWireup="true" Inherits="ImageWebApp.SearchPage" %>
<html>
<head>
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>运单图片搜索</title>
    <script type="text/javascript">
        function ListResult_onchange() {
            var list = document.getElementById('ListResult');
            window.parent.idRight.location = list.options[list.selectedIndex].value;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="LabelTitle" runat="server" Text="运单号："></asp:Label><br />
        <asp:TextBox ID="TextBoxHawb" runat="server"></asp:TextBox>
        <asp:Button ID="ButtonSearch" runat="server" Text="搜索" OnClick="ButtonSearch_Click" /><br />
        <asp:Label ID="LabelInfo" runat="server"></asp:Label><br />
        <asp:ListBox ID="ListResult" runat="server" Rows="10" Width="200px"></asp:ListBox><br />
        <asp:Button ID="BtnDownload" runat="server" Text="下载" OnClick="BtnDownload_Click" />
    </form>
</body>
</html>
