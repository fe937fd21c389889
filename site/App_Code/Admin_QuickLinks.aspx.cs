/*
 * Checks the user's session flags, then loads database utilization data into three grid views on
 * an admin page. A single stored-procedure call returns several result sets, and the first three
 * are bound in order to the database-status, table-wise and index-status grids. Users who are not
 * super admins and whose AmcExpire value is "True" are redirected before any data is loaded.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Data.SqlClient;

public partial class Admin_QuickLinks : System.Web.UI.Page
{
    FunctionClass FunctionClassObj = new FunctionClass();

    protected void Page_Load(object sender, EventArgs e)
    {
        // Session values are compared as text, and a missing key converts to an empty string, so a
        // user with neither flag set passes through.
        if (Convert.ToString(Session["isSuperAdmin"]) == "False" && Convert.ToString(Session["AmcExpire"]) == "True")
        {
            Response.Redirect("AboutUs.aspx");
            return;
        }

        DataSet ds1 = FunctionClassObj.GetDataSet("exec getDatabaseUtilization");
        // The procedure must return at least three result sets, or indexing Tables fails.
        gvdbStatus.DataSource = ds1.Tables[0];
        gvdbStatus.DataBind();

        gvtablewise.DataSource = ds1.Tables[1];
        gvtablewise.DataBind();

        gvindexstatus.DataSource = ds1.Tables[2];
        gvindexstatus.DataBind();
    }

    public static string GetCpuAndRam()
    {
        Microsoft.VisualBasic.Devices.ComputerInfo CI = new Microsoft.VisualBasic.Devices.ComputerInfo();
        string _strCPULoad = string.Empty;

        System.Data.DataTable dt = new System.Data.DataTable();
        dt.Columns.Add("ProcessName", typeof(System.String));
        dt.Columns.Add("CPU", typeof(System.String));
        dt.Columns.Add("RAM", typeof(System.String));

        Process[] MyProcesses = Process.GetProcesses();

        return "";
    }
}
