using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;

/// <summary>
/// The site's application class (Global.asax inherits it), so that App_Code can name it.
/// </summary>
public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        ReadFromSql.CallTask();
        SqlDependency.Start(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
    }

    // Mono's ScriptModule takes every application/json POST to a page as a page-method call, even one that names no method (insertrecord.aspx).
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        if (Request.PathInfo.Length == 0 && Convert.ToString(Request.ContentType).StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) Request.ContentType = "text/plain";
    }

    protected void Application_End(object sender, EventArgs e)
    {
        SqlDependency.Stop(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
    }
}
