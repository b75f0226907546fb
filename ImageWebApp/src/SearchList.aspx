<%@ Page Language="C#" AutoEventWireup="true" Inherits="ImageWebApp.SearchList" %>
<html>
<head>
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>运单图片批量搜索</title>
    <script type="text/javascript">
        function ListResult_onchange() {
            var list = document.getElementById('ListBoxSuccess');
            window.parent.idRight.location = list.options[list.selectedIndex].value;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="Label1" runat="server" Text="运单号（每行一个）："></asp:Label><br />
        <asp:TextBox ID="TextBoxHawb" runat="server" TextMode="MultiLine" Rows="8" Width="200px"></asp:TextBox><br />
        <asp:Label ID="Label3" runat="server" Text="图片类型："></asp:Label>
        <asp:CheckBox ID="CheckBoxBlue" runat="server" Text="发件联" Checked="true" />
        <asp:CheckBox ID="CheckBoxYellow" runat="server" Text="签收联" Checked="true" />
        <asp:CheckBox ID="CheckBoxOthers" runat="server" Text="其它" Checked="true" /><br />
        <asp:Label ID="Label4" runat="server" Text="选择图片查看"></asp:Label>
        <asp:Button ID="ButtonSearch" runat="server" Text="搜索" OnClick="ButtonSearch_Click" /><br />
        <asp:Label ID="LabelSuccess" runat="server" Text="成功 0"></asp:Label><br />
        <asp:ListBox ID="ListBoxSuccess" runat="server" Rows="8" Width="200px"></asp:ListBox><br />
        <asp:Label ID="LabelFailure" runat="server" Text="失败 0"></asp:Label><br />
        <asp:TextBox ID="TextboxFailure" runat="server" TextMode="MultiLine" Rows="4" Width="200px" ReadOnly="true"></asp:TextBox><br />
        <asp:Label ID="LabelInfo" runat="server"></asp:Label>
    </form>
</body>
</html>
