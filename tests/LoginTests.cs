/*
 * Logs in and moves through pages as a browser does, reading labels with Text and lists with
 * Browser.Options, and checks side effects in the database. Admin loads the login page first so
 * the postback carries that page's hidden fields, then clicks the admin login image button. Tests
 * depend on seeded users, extensions and processes, and some change shared rows such as passwords,
 * so seed state matters. Hash rebuilds the stored password form so password rows can be compared.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Jobs 1–10: the login page, logout and the admin pages, as a browser uses them.</summary>
public class LoginTests
{
    /// <summary>
    /// Takes the text after the opening tag with the given id, up to the next tag, and decodes
    /// entities; no match gives an empty string.
    /// </summary>
    static string Text(string html, string id) =>
        System.Net.WebUtility.HtmlDecode(Regex.Match(html, "id=\"" + id + "\"[^>]*>([^<]*)<").Groups[1].Value);

    /// <summary>
    /// A null field value removes that field from the form, so directory false leaves the checkbox
    /// unsent rather than sending "off".
    /// </summary>
    static async Task<Browser> Admin(string user, string password, bool directory = false)
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        await b.Click("imgBtnLoginAdmin", ("AdminUserName", user), ("AdminPassword", password),
            ("Authenticate_with_active_directory", directory ? "on" : null));
        return b;
    }

    [Fact]
    public async Task LoginPageOpensWithTitleListsAndThisComputersExtension()
    {
        // The column is dropped before the page loads, and the last assertion finds it again, so
        // loading the login page must add it back.
        Db.Execute("ALTER TABLE Company_Setup DROP COLUMN App_Auto_logout");
        var b = new Browser();
        var html = await b.Get("Login.aspx");
        Assert.Matches("<title>\\s*Login : Ver\\. 16 Oct\\. 2020.* Developed By Fabrikam Systems Registered To Northwind Contact Centre", html);
        // A request from this computer is expected to show extension 1001 and its process.
        Assert.Equal("1001", Text(html, "lblExtentionNo"));
        Assert.Equal("Sales", Text(html, "lblProcessName"));
        // Without selectedOnly all options are listed; the campaign check needs the option to be
        // selected.
        Assert.Contains(("1", "Sales"), b.Options("ddlProcess"));
        Assert.Contains(("1", "Sales Outbound"), b.Options("ddlCampaign", true));
        Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Company_Setup' AND COLUMN_NAME = 'App_Auto_logout'")));
    }

    [Fact]
    public async Task AgentNameFillsExtensionProcessAndCampaigns()
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        // Change posts the name with __EVENTTARGET, so the server fills the agent's extension,
        // process and campaigns.
        var html = await b.Change("txtUserName", "agent2");
        Assert.Equal(new[] { ("1002", "1002") }, b.Options("ddlExtention", true));
        Assert.Equal(new[] { ("1", "Sales") }, b.Options("ddlProcess", true));
        Assert.Contains(("2", "Sales Inbound"), b.Options("ddlCampaign"));
        Assert.DoesNotContain("ShowError", html);

        // An unknown name must show the error text instead of filling the lists.
        html = await b.Change("txtUserName", "nobody");
        Assert.Contains("Either agent name not exists or is not active.", html);
    }

    [Fact]
    public async Task ProcessChosenListsItsCampaignsWithTheDefault()
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        await b.Change("txtUserName", "agent4");
        // For agent4 nothing is chosen yet, so only the placeholder option is selected.
        Assert.Equal(new[] { ("--Select--", "--Select--") }, b.Options("ddlProcess", true));
        // Clears the name and picks a process in one postback raised by ddlProcess; the default
        // campaign must be selected, others listed, and the select single-choice.
        await b.Post(("txtUserName", ""), ("ddlProcess", "1"), ("__EVENTTARGET", "ddlProcess"));
        Assert.Equal(new[] { ("1", "Sales Outbound") }, b.Options("ddlCampaign", true));
        Assert.Contains(("4", "Lead Followup"), b.Options("ddlCampaign"));
        Assert.DoesNotContain("multiple", Regex.Match(b.Html, "<select[^>]*name=\"ddlCampaign\"[^>]*>").Value);
    }

    [Fact]
    public async Task ExtensionChosenGivesProcessOrSaysItIsTaken()
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        // The placeholder extension must give the error, while a valid extension fills process and
        // campaign.
        var html = await b.Change("ddlExtention", "--Select--");
        Assert.Contains("Please check either Extension No. not exists or assigned to another computer.", html);
        html = await b.Change("ddlExtention", "1001");
        Assert.DoesNotContain("assigned to another computer", html);
        Assert.Equal(new[] { ("1", "Sales") }, b.Options("ddlProcess", true));
        Assert.Equal(new[] { ("1", "Sales Outbound") }, b.Options("ddlCampaign", true));
    }

    [Fact]
    public async Task AgentLoginNeedsCampaignThenStopsAtTheLicence()
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        await b.Change("txtUserName", "agent4");
        await b.Change("ddlProcess", "1");
        // Choosing the process leaves no campaign selected, so the first login attempt must be
        // refused for that.
        Assert.Empty(b.Options("ddlCampaign", true));
        var html = await b.Click("imgBtnLogin", ("txtPassword", "agent123"));
        Assert.Contains("Please select campaign", html);
        html = await b.Click("imgBtnLogin", ("txtPassword", "agent123"), ("ddlCampaign", "1"));
        // With a campaign, login reaches the licence check and stops there, and extension 1001
        // stays without an agent name.
        Assert.Contains("Your software has already expired 0 day(s) back.Please get it registered with Fabrikam Systems.", html);
        Assert.Equal(DBNull.Value, Db.Scalar("SELECT Agent_Name FROM Admin_Extention_Master WHERE Extention_No = '1001'"));
    }

    [Fact]
    public async Task AdminLoginChecksPasswordComputerAndDirectory()
    {
        // Covers a wrong password, a user barred on this computer, and directory checks: auditor2
        // fails even with its password, while tl2 passes only with its right password.
        Assert.Contains("Please check Wrong User Name or Password !!", (await Admin("qamanager", "wrong")).Html);
        Assert.Contains("You are not allowed to login on this computer !!", (await Admin("remoteuser", "remote123")).Html);
        Assert.Contains("Validation fail on domain server", (await Admin("auditor2", "audit123", true)).Html);
        Assert.Contains("Validation fail on domain server", (await Admin("tl2", "wrong", true)).Html);
        Assert.EndsWith("Admin/Default.aspx?PageName=AboutUs.aspx", (await Admin("tl2", "tl123", true)).Url.ToString());

        var b = await Admin("qamanager", "qa123");
        Assert.EndsWith("Admin/Default.aspx?PageName=AboutUs.aspx", b.Url.ToString());
        // The successful login must leave exactly one User_Log row from the loopback address.
        Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM User_Log WHERE Log_Desc = 'Login:qamanager' AND UserIp = '127.0.0.1'")));
        Assert.Contains("Ver. 16 Oct. 2020", await b.Get("Admin/AboutUs.aspx"));
    }

    [Fact]
    public async Task PasswordChangeChecksOldAndPreviousPasswords()
    {
        // newuser is sent to the change-password page at login; after saving it returns to the
        // login page and the new password works.
        var b = await Admin("newuser", "new123");
        Assert.EndsWith("Login.aspx?Module=admin&Action=changepassword", b.Url.ToString());
        Assert.Contains("pnlChangePassword", b.Html);
        await b.Click("imgBtnSave", ("txtOldPassword", "new123"), ("txtNewPassword", "new456"));
        Assert.EndsWith("/Login.aspx", b.Url.ToString());
        Assert.EndsWith("Admin/Default.aspx?PageName=AboutUs.aspx", (await Admin("newuser", "new456")).Url.ToString());

        b = await Admin("tl1", "tl123");
        await b.Get("Login.aspx?Module=admin&Action=changepassword");
        var html = await b.Click("imgBtnSave", ("txtOldPassword", "bad"), ("txtNewPassword", "tl456"));
        Assert.Contains("Please recheck old password or login with a valid user name", html);
        await b.Click("imgBtnSave", ("txtOldPassword", "tl123"), ("txtNewPassword", "tl456"));
        Assert.EndsWith("/Login.aspx", b.Url.ToString());
        // Password_Log must hold the old password's hash under Login_Id 3 once the change
        // succeeds.
        Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM Password_Log WHERE Login_Id = '3' AND Password = @p0", Hash("tl123"))));

        b = await Admin("tl1", "tl456");
        await b.Get("Login.aspx?Module=admin&Action=changepassword");
        // Reusing the previous password is refused, and the stored hash stays that of the current
        // password.
        Assert.Contains("You can not use your last Passwords.", await b.Click("imgBtnSave", ("txtOldPassword", "tl456"), ("txtNewPassword", "tl123")));
        Assert.Equal(Hash("tl456"), Db.Scalar("SELECT User_Pwd FROM User_Master WHERE User_Name = 'tl1'"));
    }

    /// <summary>
    /// Uppercase hexadecimal SHA-256 of the UTF-8 bytes.
    /// </summary>
    static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task LogoutReturnsToLogin()
    {
        var b = await Admin("tl2", "tl123");
        await b.Get("logout.aspx");
        Assert.EndsWith("/Login.aspx", b.Url.ToString());
        // After logout the session is gone, so the admin home redirects to the login page.
        await b.Get("Admin/Default.aspx");
        Assert.EndsWith("/Login.aspx", b.Url.ToString());
    }

    [Fact]
    public async Task AdminHomeNeedsUserAndFramesOnlyLocalPages()
    {
        var b = new Browser();
        await b.Get("Admin/Default.aspx?PageName=QuickLinks.aspx");
        Assert.EndsWith("/Login.aspx", b.Url.ToString());

        b = await Admin("auditor1", "audit123");
        // The decoded PageName becomes the frame source with the other query values appended,
        // while an absolute outside URL is replaced by QuickLinks.aspx.
        Assert.Contains("src=\"report.aspx?x=1&amp;Pid=1&amp;Type=QA\"", await b.Get("Admin/Default.aspx?PageName=report.aspx%3Fx%3D1&PId=1&Type=QA"));
        Assert.Contains("src=\"QuickLinks.aspx\"", await b.Get("Admin/Default.aspx?PageName=http://example.com/x.aspx"));
    }

    [Fact]
    public async Task QuickLinksSendsAnExpiredCopyToAboutUs()
    {
        var b = await Admin("auditor1", "audit123");
        // QuickLinks must redirect to AboutUs, the same expired licence state that stops the agent
        // login.
        await b.Get("Admin/QuickLinks.aspx");
        Assert.EndsWith("Admin/AboutUs.aspx", b.Url.ToString());
    }
}
