/*
 * Sends users with no session or a logout request to the login page, and otherwise sets sPageName
 * from the query string, defaulting to QuickLinks.aspx, and sets the page title.
 */
using System;
using System.Web;

public class _Default : System.Web.UI.Page  {
    public string sPageName = string.Empty;

    FunctionClass FunctionClassObj = new FunctionClass();
    
	protected void Page_Load(object sender, EventArgs e) {
        if (Session["UserId"] == null || Convert.ToString(Request.QueryString["Status"]) == "Logout") {
			// Passing false and then calling CompleteRequest ends the request without the thread
			// abort that a plain Redirect raises.
			Response.Redirect("~/Login.aspx", false);
			Context.ApplicationInstance.CompleteRequest();
			return;
		}
        
		if (Request.QueryString["PageName"] != null && IsLocalPage(Request.QueryString["PageName"].ToString())) {
			sPageName = Request.QueryString["PageName"].ToString();
			if (Request.QueryString["PId"] != null) {
                sPageName = sPageName + "&Pid=" + HttpUtility.UrlEncode(Request.QueryString["PId"]);
			}
			if (Request.QueryString["Type"] != null) {
				sPageName = sPageName + "&Type=" + HttpUtility.UrlEncode(Request.QueryString["Type"]);
			}
		} else {
			sPageName = "QuickLinks.aspx";
		}

        this.Title = FunctionClassObj.SoftwareVersion() + " : Customer Support System : By " + FunctionClassObj.DevelopedBy();
	}

	/// <summary>
	/// Accepts only relative paths without a leading slash or backslash: "Reports.aspx" passes,
	/// "/Reports.aspx" fails.
	/// </summary>
	private static bool IsLocalPage(string page) {
		return Uri.IsWellFormedUriString(page, UriKind.Relative)
			&& !page.StartsWith("/")
			&& !page.StartsWith("\\");
	}
}
