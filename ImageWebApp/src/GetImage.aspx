<%@ Page Language="C#" AutoEventWireup="true" Inherits="ImageWebApp.GetImage" %>
<html>
<head id="Head1" runat="server">
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>运单图片</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
