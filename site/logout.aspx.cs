/*
 * Logs an agent out when the page loads. It optionally notifies the IVR service and records the
 * CRM state as Logout. It then clears the agent's extension row, signs out of forms authentication
 * and ends the session before redirecting to the login page.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Diagnostics;
using System.Web.Security;
using System.Web.SessionState;

public partial class LogOut : System.Web.UI.Page, IRequiresSessionState
{
    private easygoivr easygoivrObj = new easygoivr();

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            FunctionClass objFunc = new FunctionClass();
            MyDataPage mydatapage = new MyDataPage();

            // The IVR logout call is made only when the process row's Use_Easygo flag equals 1; a
            // NULL flag counts as 0.
            if (objFunc.ExecuteScalar("SELECT ISNULL(Use_Easygo,0) FROM Process WHERE PID=" + objFunc.StringToInt(Convert.ToString(Session["Pid"]))) == 1)
            {
                string campaignName = objFunc.ExecuteScalarString("SELECT campaign_Name FROM Campaign_Master WHERE Campaign_Id = " + objFunc.StringToInt(Session["CampaignId"].ToString()));
                easygoivrObj.CallEasyGoIVRAPI(Convert.ToString(Session["Extention_No"]), campaignName, "logout", Convert.ToString(Session["Pid"]));
            }
            mydatapage.UpdateCRMState("Logout"); 

            Session["Agent_Name"] = null;

            // This must run before the session is abandoned, because the extension number comes
            // from session.
            objFunc.ExecuteCommand("UPDATE Admin_Extention_Master SET crm_unique_id_ext=NULL,Agent_Name = NULL,Campaign_Id = NULL,Caller_Id = NULL,Called_No = NULL,Log_In_Time = NULL,Break_Name = NULL WHERE Extention_No ='" + Convert.ToString(Session["Extention_No"]).Replace("'", "''") + "'");

            DataTable dtExtension = objFunc.GetData("SELECT SW_Modules,TMS_IP FROM Company_Setup");

            objFunc.StringToInt(objFunc.EncryptString(dtExtension.Rows[0]["SW_Modules"].ToString()));

            FormsAuthentication.SignOut();

            Session.Abandon();
            Session.RemoveAll();
        }
        catch
        {
        }
        finally
        {
            // Because this is in finally, the redirect happens even when an earlier step throws.
            Response.Redirect("~/Login.aspx");
        }
    }
}
