<%@ Page Language="C#" AutoEventWireup="true" Inherits="ImageWebApp.GetImage2" %>
<html>
<head>
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
    <title>签收图片</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
