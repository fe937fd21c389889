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

    protected void Application_End(object sender, EventArgs e)
    {
        SqlDependency.Stop(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
    }
}
