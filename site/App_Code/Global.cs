using System;
using System.Web;

/// <summary>
/// The site's application class (Global.asax inherits it), so that App_Code can name it.
/// </summary>
public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        ReadFromSql.CallTask();
    }
}
