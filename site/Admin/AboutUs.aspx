<%@ Page Language="C#" %>
<script runat="server">
    FunctionClass FunctionClassObj = new FunctionClass();

    protected string RegistrationState()
    {
        string status;
        string state = FunctionClassObj.isDemoCopyOfSoftware(out status) ? "Unregistered demo copy" : "Registered copy";
        if (FunctionClassObj.isAMCExpired())
        {
            state += ", AMC expired";
        }
        return state;
    }
</script>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head>
    <title>About us</title>
</head>
<body>
    <p>Version: <%= HttpUtility.HtmlEncode(FunctionClassObj.SoftwareVersion()) %></p>
    <p>Developed by: <%= HttpUtility.HtmlEncode(FunctionClassObj.DevelopedBy()) %></p>
    <p>Registration: <%= HttpUtility.HtmlEncode(RegistrationState()) %></p>
</body>
</html>
