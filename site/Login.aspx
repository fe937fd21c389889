<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Login.aspx.cs" Inherits="Login" %>

<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Login : </title>
    <style type="text/css">
        .box { display: inline-block; vertical-align: top; border: 1px solid #999; padding: 10px; margin: 5px; }
        .box ul { list-style: none; padding: 0; }
        .box li { margin: 6px 0; }
        .active { border-color: #06c; }
        select.aspNetDisabled { pointer-events: none; background: #eee; }
        .popup { position: fixed; top: 20%; left: 35%; background: #fff; border: 2px solid #333; padding: 15px; }
    </style>
    <script type="text/javascript">
        // Marks form n (1 agent, 2 admin) as the one in use and puts the cursor in it.
        function Viewdiv(id, n) {
            var agent = document.getElementById('agentclick'), admin = document.getElementById('adminclick');
            if (!agent || !admin) {
                document.addEventListener('DOMContentLoaded', function () { Viewdiv(id, n); });
                return;
            }
            agent.className = n == 1 ? 'box active' : 'box';
            admin.className = n == 2 ? 'box active' : 'box';
            var first = document.getElementById(n == 2 ? 'AdminUserName' : 'txtUserName');
            if (first) first.focus();
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:Image ID="imgsanccs" runat="server" AlternateText="Logo" />
        <div id="ShowError" runat="server" style="color: red">
            <asp:Label ID="ErrorMessage" runat="server" />
        </div>
        <p>Computer: <asp:Label ID="lblComputerName" runat="server" />
            &nbsp; Extension: <asp:Label ID="lblExtentionNo" runat="server" />
            &nbsp; Process: <asp:Label ID="lblProcessName" runat="server" /></p>

        <asp:Panel ID="agentclick" runat="server" CssClass="box active" DefaultButton="imgBtnLogin">
            <b>Agent login</b>
            <ul>
                <li>Agent name <asp:TextBox ID="txtUserName" runat="server" AutoPostBack="true" OnTextChanged="txtUserName_TextChanged" /></li>
                <li>Password <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></li>
                <li id="liExtention" runat="server"><asp:Label ID="lblExtention" runat="server" Text="Extension" />
                    <asp:DropDownList ID="ddlExtention" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlExtention_SelectedIndexChanged" />
                    <asp:CompareValidator ID="CompareValidatorExtension" runat="server" ControlToValidate="ddlExtention" Operator="NotEqual"
                        ValueToCompare="--Select--" ErrorMessage="Select extension" Enabled="false" ValidationGroup="agent" /></li>
                <li id="liProcess" runat="server">Process
                    <asp:DropDownList ID="ddlProcess" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlProcess_SelectedIndexChanged" /></li>
                <li id="liCampaign" runat="server">Campaign
                    <asp:ListBox ID="ddlCampaign" runat="server" Rows="4" /></li>
                <li><asp:ImageButton ID="imgBtnLogin" runat="server" ImageUrl="~/images/login.svg" AlternateText="Login" ValidationGroup="agent" OnClick="imgBtnLogin_Click" /></li>
            </ul>
        </asp:Panel>

        <asp:Panel ID="adminclick" runat="server" CssClass="box" DefaultButton="imgBtnLoginAdmin">
            <b>Admin login</b>
            <ul>
                <li>User name <asp:TextBox ID="AdminUserName" runat="server" /></li>
                <li>Password <asp:TextBox ID="AdminPassword" runat="server" TextMode="Password" /></li>
                <li><asp:ImageButton ID="imgBtnLoginAdmin" runat="server" ImageUrl="~/images/login.svg" AlternateText="Login" CausesValidation="false" OnClick="imgBtnLoginAdmin_Click" /></li>
            </ul>
        </asp:Panel>

        <p><asp:CheckBox ID="Authenticate_with_active_directory" runat="server" Text="Authenticate with Active Directory" /></p>
        <asp:HiddenField ID="admin_multi_login" runat="server" />
        <asp:HiddenField ID="user_multi_login" runat="server" />

        <asp:Button ID="btnChangePassword" runat="server" Text="Change password" style="display: none" />
        <asp:Panel ID="pnlChangePassword" runat="server" CssClass="popup" DefaultButton="imgBtnSave">
            <b>Change password</b>
            <div id="Div1" runat="server" visible="false" style="color: red">
                <asp:Label ID="lblMessage" runat="server" />
            </div>
            <p>Old password <asp:TextBox ID="txtOldPassword" runat="server" TextMode="Password" /></p>
            <p>New password <asp:TextBox ID="txtNewPassword" runat="server" TextMode="Password" /></p>
            <asp:ImageButton ID="imgBtnSave" runat="server" ImageUrl="~/images/save.svg" AlternateText="Save" CausesValidation="false" OnClick="imgBtnSave_Click" />
            <a href="Login.aspx">Cancel</a>
        </asp:Panel>
        <ajaxToolkit:ModalPopupExtender ID="ModalPopupExtender2" runat="server" TargetControlID="btnChangePassword" PopupControlID="pnlChangePassword" />

        <iframe id="tmsiframe" runat="server" style="display: none"></iframe>
        <p><asp:Label ID="DevelopedBy" runat="server" /></p>
    </form>
</body>
</html>
