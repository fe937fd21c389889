/*
 * Serves QA report data to client script through two page web methods that return JSON.
 * FetchReport maps a report type name to a stored procedure, builds an exec command from
 * quote-doubled arguments plus the session user id, and runs it through GetDataSet. BindDropdown
 * loads the filter lists in one batch. Both create a throwaway page instance to reach GetDataSet
 * and to carry the response code, then hand that code and the DataSet to JsonResponse. "101" marks
 * success; on failure the DataSet stays empty and the message carries an error code or text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Security.Cryptography;
using System.Web.Mail;
using Newtonsoft.Json;
using System.Web.SessionState;

public class Qa_Default2 : MyDataPage, IRequiresSessionState
{
    protected System.Web.UI.WebControls.DropDownList ddlProcess;
    protected System.Web.UI.WebControls.DropDownList ddlQAName;
    protected System.Web.UI.WebControls.DropDownList ddlTLName;
    protected System.Web.UI.WebControls.DropDownList ddlAgentName;
    protected System.Web.UI.WebControls.TextBox txtFromDate;
    protected System.Web.UI.WebControls.TextBox txtToDate;
    protected System.Web.UI.WebControls.Label lblCurrentPosition;
    protected System.Web.UI.WebControls.Label lblRowId;
    protected System.Web.UI.WebControls.Label lblMode;
    protected System.Web.UI.WebControls.Label lblAddRight;
    protected System.Web.UI.WebControls.Label lblEditRight;
    protected System.Web.UI.WebControls.Label lblDelRight;

    /// <summary>
    /// Both web methods overwrite this on success and on failure, so the default is never what they
    /// send.
    /// </summary>
    private string response = "202";

    /// <summary>
    /// Casts the context objects to the site's own profile and application types.
    /// </summary>
    protected new System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
    }
    protected new Global ApplicationInstance
    {
        get { return (Global)Context.ApplicationInstance; }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
    
    }
    /// <summary>
    /// Each statement in the batch becomes its own table in the returned DataSet. The adapter is
    /// disposed and the shared connection closed in finally, even when the fill throws. SQL errors
    /// are rewrapped with the error number joined straight onto the message with no separator, for
    /// example 208 followed by the text.
    /// </summary>
    public DataSet GetDataSet(String sqlString)
    {
        FunctionClassObj.OpenConnection();
        SqlDataAdapter da = new SqlDataAdapter(sqlString, FunctionClassObj.con);
        DataSet ds = new DataSet();
        try
        {
            if (System.Configuration.ConfigurationManager.AppSettings["enableDebug"].ToString() == "true")
            { MyDataPage myDataPage = new MyDataPage(); }
            da.Fill(ds);
        }
        catch (SqlException sqlce)
        {
            throw new Exception("Database Error: " + sqlce.Number + sqlce.Message, sqlce);
        }
        catch (Exception ex)
        {
             
            throw new Exception("Application Error: " + ex.Message, ex);

        }
        finally
        {
            da.Dispose();
            FunctionClassObj.CloseConnection();

        }
        return ds;
    }

    /// <summary>
    /// Doubles single quotes so the value stays inside its T-SQL string literal: O'Brien becomes
    /// O''Brien. Null becomes an empty string, so its literal is ''.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? string.Empty : value.Replace("'", "''");
    }

    #region Bind Dropdown
    [WebMethod(EnableSession = true)]
    public static string FetchReport(string tlid, string agentid, string qaid, string from, string to, string reporttype,string Process_id)
    {
        // Stays "0" when there is no session. If a session exists without UserId, ToString throws
        // and the exception text becomes the message.
        string user = "0";
        Qa_Default2 MyClass = new Qa_Default2();
        DataSet MyDataSet = new DataSet();
        try
        {
            if (HttpContext.Current.Session != null)
            {
                user = HttpContext.Current.Session["UserId"].ToString();
            }

            // A reporttype matching none of the names leaves this empty, and the command then
            // carries no procedure name.
            string sp_name = string.Empty;
            if (reporttype == "AgentWise")
            {
                sp_name = "QA_AGENT_WISE_report";
            }
            else if (reporttype == "DefectAnalysis")
            {
                sp_name = "QA_Defect_Analysis_report";
            }
            else if (reporttype == "FTRStatus")
            {
                sp_name = "QA_FTR_Status_Report";
            }
            else if (reporttype == "TeamWiseScore")
            {
                sp_name = "QA_Team_Wise_Score_Report";
            }
            else if (reporttype == "SaleWise")
            {
                sp_name = "QA_Sale_Wise_Report";
            }
            else if (reporttype == "Performers")
            {
                sp_name = "QA_Performers_Report";
            }
            else if (reporttype == "DQR")
            {
                sp_name = "QA_DQR_Report";
            }
            else if (reporttype == "QAWise")
            {
                sp_name = "QA_AuditWISE_report";
            }
            else if (reporttype == "TLWise")
            {
                sp_name = "QA_TL_WISE_REPORT";
            }
            else if (reporttype == "AgentWiseDetail")
            {
                sp_name = "QA_Telecaller_WISE_report";
            }
            // Passes eight positional string arguments: tlid, agentid, qaid, from, to, reporttype,
            // Process_id, user. Every mapped procedure must accept them in this order.
            MyDataSet = MyClass.GetDataSet("exec " + sp_name + " '" + SqlText(tlid) + "','" + SqlText(agentid) + "','" + SqlText(qaid) + "','" + SqlText(from) + "','" + SqlText(to) + "','" + SqlText(reporttype) + "','" + SqlText(Process_id) + "','" + SqlText(user) + "'");
            MyClass.response = "101";
        }
        catch (Exception ex)
        {
            // Returns the full exception text, including the stack trace, as the message.
            MyClass.response = ex.ToString();
        }
        return JsonResponse(MyClass.response, MyDataSet);
    }

    [WebMethod(EnableSession = true)]
    public static string BindDropdown()
    {
        Qa_Default2 MyClass = new Qa_Default2();
        DataSet MyDataSet = new DataSet();
        try
        {
            // Gives Tables[0] to Tables[3]: auditors from group 1, team leaders from group 3,
            // agents, and processes that the Quality Manager group may view (View_Process above
            // 0).
            MyDataSet = MyClass.GetDataSet("SELECT DISTINCT User_Name Auditor_Name from User_Master where User_Group_Id=1 " +
                " SELECT DISTINCT User_Name TLName from User_Master where User_Group_Id=3 " +
                " SELECT DISTINCT Agent_Name FROM [dbo].[QA_AgentDetails] "+
                @" select distinct Process_Id,pd.process_name from User_Master join User_Mastre_Group_Rights  on User_Master.User_Group_Id=User_Mastre_Group_Rights.Group_Id
                                                        Join Process_Rights_Group_Rights on User_Master.User_Group_Id = Process_Rights_Group_Rights.Group_Id and isnull(View_Process, 0) > 0
                                                        join Process pd on Process_Rights_Group_Rights.Process_Id = pd.pid
                                                        where Group_Name = 'Quality Manager' ");
            MyClass.response = "101";
        }
        catch (Exception)
        {
            // Any failure gives "404" and drops the exception details.
            MyClass.response = "404";
        }
        return JsonResponse(MyClass.response, MyDataSet);
    }
    #endregion
    /// <summary>
    /// The lowercase property names become the JSON keys "message" and "data". Json.NET writes the
    /// DataSet as an object keyed by table name (Table, Table1, …), each holding an array of row
    /// objects.
    /// </summary>
    private class JSON_Response
    {
        public string message { get; set; }
        public DataSet data { get; set; }
    }
    private static string JsonResponse(string message, DataSet ds)
    {
        var Response = new JSON_Response();
        try
        {
            Response.data = ds;
            Response.message = message;
        }
        catch (Exception ex)
        {
            Response.message = ex.Message;
        }
        // Uses indented formatting, so the JSON string includes line breaks and spaces.
        return JsonConvert.SerializeObject(Response, Formatting.Indented);
    }
}
