<%@ Page Language="C#" AutoEventWireup="true" Inherits="_Default" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title></title>
</head>
<body style="margin: 0">
    <div>
        <a href="QuickLinks.aspx" target="main">Quick links</a> |
        <a href="../report.aspx" target="main">QA reports</a> |
        <a href="AboutUs.aspx" target="main">About us</a>
    </div>
    <iframe name="main" src="<%= HttpUtility.HtmlAttributeEncode(sPageName) %>" style="width: 100%; height: 90vh; border: 0"></iframe>
</body>
</html>
