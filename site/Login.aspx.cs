/*
 * Signs agents and admin users into the application, and handles the password change that either
 * kind of sign-in can require. Page_Load prepares the form on the first request and fills the
 * extension, process and campaign lists. txtUserName_TextChanged,
 * ddlExtention_SelectedIndexChanged and ddlProcess_SelectedIndexChanged refill those lists as the
 * agent picks values. imgBtnLogin_Click runs a chain of checks and writes many Session keys, then
 * calls AuthenticateAgent to claim the extension row and rebuild its Extention_ACD rows before
 * redirecting. imgBtnLoginAdmin_Click does the same for User_Master accounts, and both handlers
 * can send the user back here with Action=changepassword, where imgBtnSave_Click relies on the
 * UserId or Agent_Name they left in Session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
public partial class Login : MyDataPage
{
    /// <summary>
    /// Only AuthenticateAgent uses this object, and only when the selected process has Use_Easygo
    /// set to 1.
    /// </summary>
    easygoivr easygoivrObj = new easygoivr();
    /// <summary>
    /// Base query for the campaign list box, shared by every place that rebinds ddlCampaign. It
    /// keeps campaigns whose Status is 'True' and that are either inside their StartDate..EndDate
    /// window, compared against today's date in style 101 (mm/dd/yyyy) text, or have Type
    /// 'Inbound'. The OR sits inside parentheses, so a caller can append " AND Process_Id = ..."
    /// and the process filter applies to both alternatives.
    /// </summary>
    string sqlQueryBindCampaign = "SELECT Campaign_Id,Campaign_Name FROM Campaign_Master WHERE Status ='True' AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')";
    /// <summary>
    /// Holds the team leader's User_Name for the current request only. imgBtnLogin_Click fills it
    /// from the agent row, and AuthenticateAgent writes it into Admin_Extention_Master.TL_Name. If
    /// the order of those calls changes, TL_Name is stored empty.
    /// </summary>
    string sTLName = "";
    /// <summary>
    /// Out target for CheckOnlineRegistration in the admin handler. imgBtnLogin_Click declares its
    /// own local with the same name, which hides this field.
    /// </summary>
    private string status;
    /// <summary>
    /// Runs on every request. Schema setup, company settings and list filling happen only on the
    /// first GET, while the error panel reset, computer name, title and campaign selection mode are
    /// refreshed on every postback as well.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {        
        try
        {
            if (!IsPostBack)
            {
                // These AddColumn calls must come before the Company_Setup SELECT below, which
                // reads Authenticate_with_active_directory, Admin_Multi_Login and
                // User_Multi_Login. The fourth argument, where given, is passed as the column's
                // starting value.
                FunctionClassObj.AddColumn("Company_Setup", "Admin_Multi_Login", "BIT", "0");
                FunctionClassObj.AddColumn("Company_Setup", "User_Multi_Login", "BIT", "0");

                FunctionClassObj.AddColumn("Company_Setup", "Domain_Controller_Name", "VARCHAR(20)");
                FunctionClassObj.AddColumn("Company_Setup", "Authenticate_with_active_directory", "BIT", "0");
                FunctionClassObj.AddColumn("Company_Setup", "Domain_Server_IP", "VARCHAR(15)");
                FunctionClassObj.AddColumn("Company_Setup", "Domain_Server_User_Name", "VARCHAR(20)");
                FunctionClassObj.AddColumn("Company_Setup", "Domain_Server_User_Password", "VARCHAR(20)");
                FunctionClassObj.AddColumn("Company_Setup", "App_user", "varchar(30)");
                FunctionClassObj.AddColumn("Company_Setup", "App_agent", "varchar(30)");
                FunctionClassObj.AddColumn("Company_Setup", "Software_Status", "varchar(30)");
                FunctionClassObj.AddColumn("Company_Setup", "channel", "varchar(30)");
                FunctionClassObj.AddColumn("Company_Setup", "App_Auto_logout", "bit", "0");

                DevelopedBy.Text = "Developed By " + FunctionClassObj.DevelopedBy();
                // Company_Setup is read as a single row, and Rows[0] is used without a count
                // check, so an empty table throws here and lands in the catch at the end of this
                // method.
                DataTable dtLoginSetting = FunctionClassObj.GetData("SELECT Company_Logo,SW_Modules,TMS_IP,ISNULL(Authenticate_with_active_directory,0)Authenticate_with_active_directory,Admin_Multi_Login,User_Multi_Login FROM Company_Setup");
                imgsanccs.ImageUrl = dtLoginSetting.Rows[0]["Company_Logo"].ToString();
                // The two multi-login flags are kept in hidden fields so that
                // imgBtnLoginAdmin_Click can read them on a later postback without querying again.
                admin_multi_login.Value = FunctionClassObj.StringToBool(dtLoginSetting.Rows[0]["Admin_Multi_Login"].ToString());
                user_multi_login.Value = FunctionClassObj.StringToBool(dtLoginSetting.Rows[0]["User_Multi_Login"].ToString());
                Authenticate_with_active_directory.Checked = FunctionClassObj.StringToBoolean(dtLoginSetting.Rows[0]["Authenticate_with_active_directory"].ToString());

                // SW_Modules is passed through EncryptString and then StringToInt. The TMS logoff
                // frame gets a source only when the result is 1 or more; otherwise the frame keeps
                // whatever src the markup gives it.
                if (FunctionClassObj.StringToInt(FunctionClassObj.EncryptString(dtLoginSetting.Rows[0]["SW_Modules"].ToString())) >= 1)
                {
                   tmsiframe.Attributes.Add("src", "http://" + dtLoginSetting.Rows[0]["TMS_IP"] + "/logoff.aspx?username=");
                }
                
            }

            // A Status=Logout query string makes the browser close the window, and the return
            // skips all the work below. The first-load block above has still run by this point.
            if (Convert.ToString(Request.QueryString["Status"]) == "Logout")
            {                
                ScriptManager.RegisterClientScriptBlock(Page, this.GetType(), "Script", "this.close();", true);
                return;
            }

            ShowError.Visible = false;
            ErrorMessage.Text = string.Empty;

            // The company name is read once per session and reused, together with SoftwareVersion
            // and DevelopedBy, to build the page title further down.
            if (Session["CompanyName"] == null)
            {
                Session["CompanyName"] = FunctionClassObj.ExecuteScalarString("SELECT Company_Name FROM Company_Setup");
            }

            if (Session["ComputerName"] == null)
            {
                // The chained assignment stores RequestingComputer's result both in Session and in
                // the label. Later requests read it back from Session, and imgBtnLoginAdmin_Click
                // compares it with User_Login_IP.
                Session["ComputerName"] = lblComputerName.Text = RequestingComputer();
            }
            else
            {
                lblComputerName.Text = Convert.ToString(Session["ComputerName"]);
            }


            if (!IsPostBack)
            {
                txtUserName.Focus();
                // ExtentionNo and ProcessName decide which of the three branches below fills the
                // lists. No extension means the agent chooses everything. A known process other
                // than "None" means the lists are preselected and locked. Any other case means
                // only the extension is fixed.
                lblExtentionNo.Text = ExtentionNo();
                lblProcessName.Text = ProcessName();

                if (string.IsNullOrEmpty(lblExtentionNo.Text))
                {
                    // With no extension known, the extension picker and its validator are switched
                    // on, and every process with Process_Status 1 and IsBackend 0 is offered.
                    lblExtention.Visible = ddlExtention.Visible = CompareValidatorExtension.Enabled = true;
                    FunctionClassObj.BindDropDown(ref ddlProcess, "SELECT Pid,Process_Name FROM Process Where Process_Status = 1 and IsBackend=0 ORDER BY Process_Name");
                }
                else if (!string.IsNullOrEmpty(lblProcessName.Text) && lblProcessName.Text != "None")
                {
                    // The extension list is rebuilt as a placeholder plus the one known number,
                    // and that number is selected. Its index is then 1, so the list is disabled;
                    // the else only applies if selection fails.
                    ddlExtention.Items.Clear();
                    ddlExtention.Items.Add("--Select--");
                    ddlExtention.Items.Add(lblExtentionNo.Text);
                    ddlExtention.SelectedValue = lblExtentionNo.Text;

                    if (ddlExtention.SelectedIndex > 0)
                    {
                        ddlExtention.Enabled = false;
                    }
                    else
                    {
                        ddlExtention.Enabled = true;
                    }

                    // First the list is limited to the processes mapped to this extension in
                    // Extension_Process. A count of one is treated as no mapping, and the list is
                    // rebound with every process having Process_Status 1 and IsBackend 0.
                    FunctionClassObj.BindDropDown(ref ddlProcess, "SELECT Pid,Process_Name FROM Process JOIN Extension_Process ON Extension_Process.Process_Id = Process.pid Where Process_Status = 1 AND IsBackend=0 AND Extension_No = '" + lblExtentionNo.Text + "' ORDER BY Process_Name ");
                    if (ddlProcess.Items.Count == 1)
                    {
                        FunctionClassObj.BindDropDown(ref ddlProcess, "SELECT Pid,Process_Name FROM Process Where Process_Status = 1 AND IsBackend=0 ORDER BY Process_Name");
                    }

                    // ProcessId's value is preselected, and the process list is locked only when
                    // that actually selects a real entry (index above 0).
                    FunctionClassObj.SelectValue(ref ddlProcess, ProcessId());
                    if (ddlProcess.SelectedIndex > 0)
                    {
                        ddlProcess.Enabled = false;
                    }
                    
                    // The campaigns for the chosen process are loaded. The campaign marked
                    // Default_Campaign = 1, inside its date window or inbound, is preselected, and
                    // a successful preselection locks the list.
                    FunctionClassObj.BindListBox(ref ddlCampaign, sqlQueryBindCampaign + " AND Process_Id = '" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "' ORDER BY Campaign_Name");
                    FunctionClassObj.SelectValue(ref ddlCampaign, FunctionClassObj.ExecuteScalarString("SELECT Campaign_Id FROM Campaign_Master WHERE Default_Campaign = 1 and Process_Id = '" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "' AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')"));
                    if (ddlCampaign.SelectedIndex > 0)
                    {
                        ddlCampaign.Enabled = false;
                    }
                }
                else
                {
                    // This branch fixes only the extension. The process list gets the same
                    // mapped-then-fallback binding, but nothing is preselected and the campaign
                    // list is left unbound.
                    ddlExtention.Items.Clear();
                    ddlExtention.Items.Add("--Select--");
                    ddlExtention.Items.Add(lblExtentionNo.Text);
                    ddlExtention.SelectedValue = lblExtentionNo.Text;
                    
                    if (ddlExtention.SelectedIndex > 0)
                    {
                        ddlExtention.Enabled = false;
                    }
                    else
                    {
                        ddlExtention.Enabled = true;
                    }

                    FunctionClassObj.BindDropDown(ref ddlProcess, "SELECT Pid,Process_Name FROM Process JOIN Extension_Process ON Extension_Process.Process_Id = Process.pid Where Process_Status = 1 AND IsBackend=0 AND Extension_No = '" + lblExtentionNo.Text + "' ORDER BY Process_Name ");
                    if (ddlProcess.Items.Count == 1)
                    {
                        FunctionClassObj.BindDropDown(ref ddlProcess, "SELECT Pid,Process_Name FROM Process Where Process_Status = 1 AND IsBackend=0 ORDER BY Process_Name");
                    }
                }


                //AUTO FILL
                if (!string.IsNullOrEmpty(txtUserName.Text))
                {
                    // The auto-fill below runs only if the name box already holds text on the
                    // first load, and only for an agent row with Disable = 0. Otherwise the "not
                    // exists or is not active" message is shown.
                    if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Agent_Master WHERE Disable = 0 AND Agent_Name = '" + SqlText(txtUserName.Text) + "'") > 0)
                    {
                        // An agent's own ExtentionNo, when stored and not the placeholder text,
                        // replaces the one detected for the computer, and the extension list is
                        // locked to it.
                        string getExtention = FunctionClassObj.ExecuteScalarString("SELECT ExtentionNo FROM Admin_Agent_Master WHERE Agent_Name = '"+ txtUserName.Text.Replace("'", "") + "' AND ExtentionNo <> '--Select--'");

                        if (!string.IsNullOrEmpty(getExtention))
                        {
                            lblExtentionNo.Text = getExtention;
                            ddlExtention.Items.Clear(); 
                            ddlExtention.Items.Add("--Select--");
                            ddlExtention.Items.Add(lblExtentionNo.Text);
                            ddlExtention.SelectedValue = lblExtentionNo.Text;

                            if (ddlExtention.SelectedIndex > 0)
                            {
                                ddlExtention.Enabled = false;
                            }
                            else
                            {
                                ddlExtention.Enabled = true;
                            }
                        }

                        // A row with a non-zero Pid means the agent is bound to a process. In that
                        // case the process, its campaigns and the default campaign are selected,
                        // but only while the process list is still enabled, so a process locked
                        // above keeps its value.
                        dtTemp = FunctionClassObj.GetData("SELECT Pid,Campaign_Id FROM Admin_Agent_Master WHERE Agent_Name = '" + SqlText(txtUserName.Text) + "' AND Pid <> 0 ");
                        if (dtTemp.Rows.Count > 0)
                        {
                            if (ddlProcess.Enabled)
                            {
                                FunctionClassObj.SelectValue(ref ddlProcess, dtTemp.Rows[0]["Pid"].ToString());
                                FunctionClassObj.BindListBox(ref ddlCampaign, sqlQueryBindCampaign + " AND Process_Id = " + dtTemp.Rows[0]["Pid"].ToString() + " ORDER BY Campaign_Name ");
                                FunctionClassObj.SelectValue(ref ddlCampaign, FunctionClassObj.ExecuteScalarString("SELECT Campaign_Id FROM Campaign_Master WHERE Default_Campaign = 1 AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')"));    
                                // With no default campaign, every item is cleared, and the
                                // campaigns listed for this agent in Admin_Agent_Campaign are
                                // selected instead. For example, rows 5 and 7 select items whose
                                // Value is "5" and "7".
                                if (ddlCampaign.SelectedIndex == 0)
                                {
                                    foreach(ListItem li in ddlCampaign.Items)
                                    {
                                        li.Selected = false;
                                    }

                                    dtTemp = FunctionClassObj.GetData("SELECT Campaign_Id FROM Admin_Agent_Campaign WHERE Agent_Name = '" + txtUserName.Text.Replace("'","").Trim() + "'");
                                    foreach (DataRow dr in dtTemp.Rows)
                                    {
                                        foreach (ListItem li in ddlCampaign.Items)
                                        {
                                            if(li.Value == dr[0].ToString())
                                            {
                                                li.Selected = true;
                                            }
                                        }
                                    }
                                }

                                // Locking the process depends on a real selection. If the selected
                                // extension no longer matches the label, the extension list is
                                // rebound to extensions of this process that have no agent, so the
                                // agent can choose one.
                                if (ddlProcess.SelectedIndex > 0)
                                {
                                    ddlProcess.Enabled = false;

                                    if (lblExtentionNo.Text != ddlExtention.SelectedValue)
                                    {
                                        FunctionClassObj.BindDropDown(ref ddlExtention, "SELECT Extention_No,Extention_No Ext_No From Admin_Extention_Master Where pid = '" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "' AND (Agent_Name = '' or Agent_Name IS NULL) Order By Extention_No");
                                        ddlExtention.Enabled = true;
                                    }
                                }
                                else
                                {
                                    ddlProcess.Enabled = true;
                                }

                                if (ddlCampaign.SelectedIndex > 0)
                                {
                                    ddlCampaign.Enabled = false;
                                }
                                else
                                {
                                    ddlCampaign.Enabled = true;
                                }
                            }
                        }
                        else
                        {
                            // An agent with no bound process keeps the locked extension when it
                            // matches. Otherwise the list offers every extension with pid above 0
                            // and no Computer_Name (empty, '0' or NULL).
                            if(lblExtentionNo.Text != ddlExtention.SelectedValue)
                            {
                                FunctionClassObj.BindDropDown(ref ddlExtention, "SELECT Extention_No,Extention_No Ext_No From Admin_Extention_Master Where pid > 0 AND (Computer_Name ='' or Computer_Name ='0' or Computer_Name IS NULL) Order By Extention_No");
                                ddlExtention.Enabled = true;
                            }
                        }
                        // Campaign selection mode must follow the process that was just chosen, so
                        // it is refreshed here before the general call at the end of Page_Load.
                        checkMultiSelectCampaign();
                    }
                    else
                    {
                        DisplayMessage("Either agent name not exists or is not active.");
                    }
                }


                // These password-age settings start at 15 days; the login handlers read them
                // through ISNULL when deciding whether to force a password change.
                FunctionClassObj.AddColumn("Company_Setup", "Admin_Reset_Pwd_Days", "Int", "15");
                FunctionClassObj.AddColumn("Company_Setup", "Agent_Reset_Pwd_Days", "Int", "15");
                // The login handlers redirect here with Action=changepassword to force a password
                // change, and this opens the popup whose save button is imgBtnSave_Click.
                if (Convert.ToString(Request.QueryString["Action"]) == "changepassword")
                {
                    ModalPopupExtender2.Show();
                }                               
            }

            // Title is appended to on every request, so each response's title is the page's own
            // title followed by version, developer and company name.
            Title = Title + FunctionClassObj.SoftwareVersion() + " Developed By " + FunctionClassObj.DevelopedBy() + " Registered To " + Convert.ToString(Session["CompanyName"]);

            // Runs on every request, so the campaign list's single or multiple selection mode
            // always matches the currently selected process before rendering.
            checkMultiSelectCampaign();
        }
        catch (Exception ex)
        {
            // Any exception during setup, such as Company_Setup having no rows, is shown in the
            // error panel instead of failing the page.
            DisplayMessage("Error : " + ex.Message);
        }
    }
    /// <summary>
    /// Final step of an agent login, called only by imgBtnLogin_Click after Session Extention_No,
    /// CampaignId and Agent_Name are set and after the campaign hours check. It returns false only
    /// when the EasyGo call is rejected, and in that case nothing has been written yet. Otherwise
    /// it issues the forms ticket, claims the extension row, rebuilds the ACD rows and returns
    /// true.
    /// </summary>
    public bool AuthenticateAgent()
    {               
        if(FunctionClassObj.ExecuteScalar("SELECT ISNULL(Use_Easygo,0) FROM Process WHERE PID=" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue)) == 1)
        {
            //EasyGoIVR
            string responseResult = easygoivrObj.CallEasyGoIVRAPI(Convert.ToString(Session["Extention_No"]), FunctionClassObj.ExecuteScalarString("SELECT campaign_Name FROM Campaign_Master WHERE Campaign_Id = " + Session["CampaignId"].ToString()), "login", ddlProcess.SelectedValue);
            // The response text counts as success if it contains "success" or "Already Login"; any
            // other text is shown with an "EasyGo:" prefix and the login stops.
            if (!responseResult.Contains("success") && !responseResult.Contains("Already Login"))
            {
                DisplayMessage("EasyGo:" + responseResult);
                return false;
            }
        }
        // The forms authentication ticket is issued for the typed name. The database writes that
        // follow still run in this request, and the caller performs its own redirect afterwards.
        FormsAuthentication.RedirectFromLoginPage(txtUserName.Text, false);
        // Claims the extension for the agent. It stores agent, campaign and team leader, clears
        // the caller and called numbers, stamps the login and state times, and resets the call
        // counters, so that the next login checks find Agent_Name set on this row.
        FunctionClassObj.ExecuteCommand("UPDATE Admin_Extention_Master SET Agent_Name='" + SqlText(Session["Agent_Name"]) + "',Campaign_Id='" + SqlText(Session["CampaignId"]) + "',TL_Name='" + SqlText(sTLName) + "',Caller_Id=NULL,Called_No = NULL,Log_In_Time=GETDATE(),Last_Time=GETDATE(),State_Time=GETDATE(),PBX_Login=1,SrNo=0,Manual_On=0,Take_Next_Call=0 WHERE Extention_No = '" + SqlText(Session["Extention_No"]) + "'");
        // Old ACD rows for this extension are deleted before new ones are inserted, so repeated
        // logins never leave stale campaign rows behind.
        FunctionClassObj.ExecuteCommand("DELETE Extention_ACD WHERE Extention_No = '" + SqlText(Session["Extention_No"]) + "'");
        // The list starts with "0" so the IN clause is never empty. With campaigns 5 and 7
        // selected, it becomes "0,5,7", and each value goes through StringToInt first.
        string lstCampaignId = "0";
        foreach (ListItem li in ddlCampaign.Items)
        {
            if(li.Selected)
            {
                lstCampaignId += "," + FunctionClassObj.StringToInt(li.Value);
            }
        }
        // Stored for imgBtnLogin_Click, which puts it into the CallBack_Condition IN list after
        // this method returns.
        Session["lstCamapignId"] = lstCampaignId;

        // One Extention_ACD row is copied for each selected campaign that has an ACD_Code other
        // than NULL and '0'. Campaigns without a code get no row, so the pause update below
        // affects nothing for them.
        FunctionClassObj.ExecuteCommand("INSERT INTO Extention_ACD(Extention_No,Campaign_Id,ACD_Code)(SELECT '" + SqlText(Session["Extention_No"]) + "',Campaign_Id,ACD_Code FROM Campaign_Master WHERE ACD_Code IS NOT NULL AND ACD_Code != '0' AND Campaign_Id IN (" + lstCampaignId + "))");

        foreach (ListItem li in ddlCampaign.Items)
        {
            if (li.Selected)
            {
                // For each selected campaign, the ACD row is left unpaused (0) when the agent's
                // skill level row has Call_limit above 0 and Incoming_Calls below it; otherwise it
                // is paused (1). For example, limit 10 with 3 calls gives 0, and limit 0 gives 1.
                FunctionClassObj.ExecuteCommand
                ("IF EXISTS(SELECT 1 FROM Agent_Campaign_Skill_Level WHERE Agent_Name ='" + SqlText(Session["Agent_Name"]) + "' AND Campaign_Id=" + FunctionClassObj.StringToInt(li.Value) + " AND Incoming_Calls< Call_limit AND Call_limit>0) UPDATE Extention_ACD SET Pause_extention=0 WHERE Extention_no ='" + SqlText(Session["Extention_No"]) + "' AND Campaign_Id=" + FunctionClassObj.StringToInt(li.Value) + " ELSE UPDATE Extention_ACD SET Pause_extention=1 WHERE Extention_no ='" + SqlText(Session["Extention_No"]) + "' AND Campaign_Id=" + FunctionClassObj.StringToInt(li.Value) + ""
                );
            }
        }

        // UpdateCRMState receives "Login" only after the extension and ACD rows are written.
        UpdateCRMState("Login");
        try
        {
            // Any failure of sp_Briefing is swallowed, so the login still returns true.
            FunctionClassObj.ExecuteCommand("sp_Briefing 'Agent','Add','" + SqlText(Session["Agent_Name"]) + "',0," + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "");
        }
        catch { }
        return true;
    }
    /// <summary>
    /// Builds the same "0,..." list of selected campaign ids as AuthenticateAgent and returns one
    /// matching campaign of the selected process. An empty table means none of the selected
    /// campaigns belongs to that process, and imgBtnLogin_Click then falls back to the list's own
    /// selected item.
    /// </summary>
    public DataTable GetCID()
    {
        string lstCampaignId = "0";
        foreach (ListItem li in ddlCampaign.Items)
        {
            if (li.Selected)
            {
                lstCampaignId += "," + FunctionClassObj.StringToInt(li.Value);
            }
        }

        return FunctionClassObj.GetData("SELECT TOP 1 Campaign_Id,Campaign_Name FROM Campaign_master Where Process_id=" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " AND Campaign_id IN(" + lstCampaignId + ")");        
    }
    /// <summary>
    /// Returns true when the current time of day is between From_Hrs and To_Hrs inclusive.
    /// LoginTime receives the first five characters of each bound joined by a dash, such as
    /// "09:00-18:00". The code reads Rows[0] directly, so a campaign id with no row throws.
    /// </summary>
    public bool LoginWithCampaignTime(out string LoginTime)
    {
        DataTable dt = FunctionClassObj.GetData("SELECT CASE WHEN CONVERT(TIME, GETDATE()) >= CONVERT(time, From_Hrs) AND  CONVERT(TIME, GETDATE()) <= CONVERT(time, To_Hrs) THEN 1 ELSE 0 END EnableLogin,Left(From_Hrs,5)+'-'+Left(To_Hrs,5) LoginTime FROM Campaign_Master  WHERE Campaign_id = " + FunctionClassObj.StringToInt(ddlCampaign.SelectedValue));
        LoginTime = dt.Rows[0]["LoginTime"].ToString();
        return FunctionClassObj.StringToBoolean(dt.Rows[0]["EnableLogin"].ToString());
    }
    /// <summary>
    /// Agent login. The checks run in order: campaign chosen, software expiry, extension free,
    /// campaigns allowed, credentials, directory, process match, password age, seat count, agent
    /// not already logged in, process code and campaign hours. Only then does AuthenticateAgent
    /// run, followed by a redirect to the console page. Each failing check shows a message and ends
    /// the handler.
    /// </summary>
    protected void imgBtnLogin_Click(object sender, ImageClickEventArgs e)
    {
        string status;        
        // An index of 0 is the first entry, treated as the placeholder, so at least one later item
        // has to be selected.
        if (ddlCampaign.SelectedIndex <= 0)
        {
            DisplayMessage("Please select campaign");
            ddlCampaign.Focus();
            return;
        }
        // The expiry check runs when the copy is a demo or the out status equals "3". The day
        // count is negated for the message, so AMCExpiringDays returning -4 shows "4 day(s)".
        if (FunctionClassObj.isDemoCopyOfSoftware(out status) || status == "3")
        {
            if (FunctionClassObj.isAMCExpired())
            {
                DisplayMessage("Your software has already expired " + (FunctionClassObj.AMCExpiringDays() * -1) + " day(s) back." +
                                "Please get it registered with Fabrikam Systems.");
                return;
            }
        }
        // This check comes before the general one below, so an agent already on this very
        // extension gets the more specific message.
        if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Extention_Master WHERE Agent_Name = '" + txtUserName.Text.Replace("'", "").Trim() + "' AND Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'") > 0)
        {
            DisplayMessage(txtUserName.Text + " already logged and using this Extension No.!");                
            return;
        }

        if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Extention_Master WHERE Agent_Name IS NOT NULL AND Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'") > 0)
        {
            DisplayMessage("Another agent already using this Extension No.!");
            return;
        }

        // When the agent has rows in Admin_Agent_Campaign, every selected campaign must be among
        // them. For example, with rows 5 and 7, selecting 9 stops the login and names campaign 9.
        // An agent with no rows may pick any campaign.
        DataTable dtAgentCampaign = FunctionClassObj.GetData("SELECT Campaign_Id FROM Admin_Agent_Campaign WHERE Agent_Name = '" + txtUserName.Text.Replace("'", "").Trim() + "'");
        if (dtAgentCampaign.Rows.Count > 0)
        {
            foreach (ListItem li in ddlCampaign.Items)
            {
                bool matchFound = false;
                if (li.Selected)
                {
                    foreach (DataRow dr in dtAgentCampaign.Rows)
                    {
                        if (li.Value == dr[0].ToString())
                        {
                            matchFound = true;
                        }
                    }

                    if (!matchFound)
                    {
                        DisplayMessage("You are not allowed to login in the " + li.Value + " campaign!");
                        return;
                    }
                }
            }
        }

        // Cleared up front so that a failed attempt never keeps a condition left over from an
        // earlier login in this session.
        Session["CallBack_Condition"] = string.Empty;

        // CampaignId and UniqueCampaignId get the same value: either one selected campaign
        // confirmed to belong to the chosen process, or else the list's first selected value
        // converted by StringToInt.
        DataTable dt = GetCID();
        if (dt.Rows.Count > 0)
        {
            Session["UniqueCampaignId"] = Session["CampaignId"] = dt.Rows[0]["Campaign_Id"].ToString();
            Session["CampaignName"] = dt.Rows[0]["Campaign_Name"].ToString();
        }
        else
        {
            Session["UniqueCampaignId"] = Session["CampaignId"] = FunctionClassObj.StringToInt(ddlCampaign.SelectedValue).ToString();
            Session["CampaignName"] = ddlCampaign.SelectedItem.Text;
        }
        // In directory mode the password is not part of the SQL; the row only has to exist and be
        // enabled, and the password is checked against the domain further down. Otherwise the hash
        // of the trimmed password, with apostrophes removed, must equal Agent_Pwd.
        if (Authenticate_with_active_directory.Checked)
        {
            dt = FunctionClassObj.GetData("SELECT Agent_Name,Agent_Pwd,Pid,Admin_Agent_Master.Pwd_Change_On,User_Name FROM Admin_Agent_Master LEFT JOIN User_Master ON Admin_Agent_Master.Team_Leader_Id = User_Master.User_Id WHERE Agent_Name = '" + txtUserName.Text.Trim().Replace("'", "''") + "' AND Admin_Agent_Master.Disable = 0");
        }
        else
        {
            dt = FunctionClassObj.GetData("SELECT Agent_Name,Agent_Pwd,Pid,Admin_Agent_Master.Pwd_Change_On,User_Name FROM Admin_Agent_Master LEFT JOIN User_Master ON Admin_Agent_Master.Team_Leader_Id = User_Master.User_Id WHERE Agent_Name = '" + txtUserName.Text.Trim().Replace("'", "''") + "' AND Admin_Agent_Master.Disable = 0 AND Agent_Pwd = '" + FunctionClassObj.GetHash(txtPassword.Text.Trim().Replace("'", "")) + "'");
        }
        if (dt.Rows.Count > 0)
        {
            // The directory check comes after the row lookup, so an unknown or disabled name
            // reports wrong name or password instead of a domain failure.
            if(Authenticate_with_active_directory.Checked && !FunctionClassObj.AuthenticateAgentWithActiveDirectory(txtUserName.Text, txtPassword.Text))
            {
                DisplayMessage("Authincation fail on domain server");
                return;
            }
            // A non-zero Pid binds the agent to one process. For example, Pid 3 with process 5
            // selected shows "You can only login with '<name of 3>' Process !". Pid "0" allows any
            // process.
            if (dt.Rows[0]["pid"].ToString() != ddlProcess.SelectedValue && dt.Rows[0]["pid"].ToString() != "0")
            {
                string ProcessName = FunctionClassObj.ExecuteScalarString("Select Process_Name from Process Where Pid =" + dt.Rows[0]["pid"].ToString());
                DisplayMessage("You can only login with '" + ProcessName + "' Process !");
                return;
            }
            Session["UniquePid"] = Session["pid"] = dt.Rows[0]["Pid"].ToString();
            Session["Agent_Name"] = dt.Rows[0]["Agent_Name"].ToString();
            Session["Agent_Pwd"] = dt.Rows[0]["Agent_Pwd"].ToString();
            // Kept in the field so that AuthenticateAgent can store the team leader on the
            // extension row later in this request.
            sTLName = dt.Rows[0]["User_Name"].ToString();
            // With Agent_Change_Pwd on and no Pwd_Change_On recorded, the agent is sent to the
            // change-password popup. Session Agent_Name is already set at this point, and
            // imgBtnSave_Click depends on it; the true argument ends the response here.
            if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Agent_Change_Pwd,'False') FROM Company_Setup")) &&
                string.IsNullOrEmpty(dt.Rows[0]["Pwd_Change_On"].ToString()))
            {
                Response.Redirect("Login.aspx?Module=agent&Action=changepassword", true);
            }
            // Forces a change when the password's age in days reaches Agent_Reset_Pwd_Days. For
            // example, changed 20 days ago with the setting at 15 gives 20 >= 15 and a redirect.
            if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Agent_Reset_Pwd,'False') FROM Company_Setup")) &&
                FunctionClassObj.ExecuteScalar("SELECT datediff(dd,'" + dt.Rows[0]["Pwd_Change_On"].ToString() + "',GETDATE())") >= FunctionClassObj.ExecuteScalar("SELECT isNULL(Agent_Reset_Pwd_Days,0) FROM Company_Setup"))

            {
                Response.Redirect("Login.aspx?Module=agent&Action=changepassword", true);
            }                                
            // Max_Agent is passed through EncryptString and StringToInt, and the login continues
            // only while that number is greater than the count of extension rows with a non-null
            // Agent_Name. For example, 10 against 10 in use stops the login at the "Max. No. of
            // Agents" message.
            if (FunctionClassObj.StringToInt(FunctionClassObj.EncryptString(FunctionClassObj.ExecuteScalarString("SELECT TOP 1 isNULL(Max_Agent,'') FROM Company_Setup"))) > FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Extention_Master WHERE Agent_Name IS NOT NULL OR Agent_Name =''"))
            {                    
                // The agent must not already appear on any extension row; otherwise the "Already
                // Logged In" message at the end of this chain is shown.
                if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Extention_Master WHERE Agent_Name = '" + SqlText(dt.Rows[0]["Agent_Name"]) + "'") == 0)
                {
                    // A campaign value of "None" goes to the block near the end, which checks the
                    // extension differently and never redirects.
                    if (ddlCampaign.SelectedValue != "None")
                    {
                        // An agent with Pid 0 takes the selected process, written both to the row
                        // copy and to Session, so that the ProcessCode check and the later
                        // Session["pid"] queries use it.
                        if (dt.Rows[0]["Pid"].ToString() == "0")
                        {
                            dt.Rows[0]["Pid"] = FunctionClassObj.StringToInt(ddlProcess.SelectedValue);
                            Session["UniquePid"] = Session["pid"] = dt.Rows[0]["Pid"].ToString();
                        }
                        // ProcessCode must return non-null for the process; otherwise the "No
                        // coressponding active process found." message is shown.
                        if (ProcessCode(dt.Rows[0]["Pid"].ToString()) != null)
                        {
                            dt = FunctionClassObj.GetData("SELECT Extention_No,CASE WHEN No_CRM = 1 THEN 'Yes' ELSE 'No' END No_CRM FROM Admin_Extention_Master WHERE 1=2 and Pid = " + FunctionClassObj.StringToInt(Convert.ToString(Session["pid"])) + " AND Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'");
                            if (dt.Rows.Count > 0)
                            {
                                // LoginTime is stored as text in dd/MM/yy HH:mm form, for example
                                // "05/03/24 14:30".
                                Session["Extention_No"] = dt.Rows[0]["Extention_No"].ToString();
                                Session["LoginTime"] = DateTime.Now.ToString("dd/MM/yy HH:mm");

                                // The campaign's From_Hrs and To_Hrs are compared with the current
                                // time to the second, inclusive at both ends. A result of 0 stops
                                // the login before AuthenticateAgent writes anything.
                                if (FunctionClassObj.ExecuteScalar("SELECT CASE WHEN CONVERT(TIME(0),from_hrs)<=CONVERT(TIME(0),GETDATE()) AND CONVERT(TIME(0),to_hrs)>=CONVERT(TIME(0),GETDATE()) THEN 1 ELSE 0 END FROM Campaign_Master WHERE Campaign_Id IN(" + Convert.ToString(Session["CampaignId"]) + ")") <= 0)
                                {
                                    DisplayMessage("Campaign login time out of range");
                                    return;
                                }
                                // A false result means AuthenticateAgent has already shown the
                                // EasyGo message.
                                if(!AuthenticateAgent())
                                {
                                    return;
                                }
                                // CallBack_Condition is a SQL fragment starting with " AND", kept
                                // in Session. With Callback_AgentMapping on, it admits callbacks
                                // with no Agent_Id or no agent mapping, plus those mapped to this
                                // agent.
                                if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_AgentMapping,'False') FROM Process WHERE pid = " + Convert.ToString(Session["pid"]) + "")))
                                {
                                    Session["CallBack_Condition"] = " AND (( Agent_Id  IS NULL OR Map_To_Agent = 0 OR Map_To_Agent is NULL) OR (Map_To_Agent = 1 and  Agent_Id = '" + SqlText(Session["Agent_Name"]) + "'))";
                                }
                                else
                                {
                                    Session["CallBack_Condition"] = string.Empty;
                                }
                                // Without Callback_FromAnyCampaign, callbacks are limited to the
                                // campaigns chosen at login. For example, "0,5,7" gives " AND
                                // Campaign_Mapping.Campaign_Id IN (0,5,7)". With it on, any
                                // campaign of the process with Status 1 qualifies.
                                if (!Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_FromAnyCampaign,'False') FROM Process WHERE pid = " + Convert.ToString(Session["pid"]) + "")))
                                {
                                    Session["CallBack_Condition"] = Session["CallBack_Condition"] + " AND Campaign_Mapping.Campaign_Id IN (" + Convert.ToString(Session["lstCamapignId"]) + ")";
                                }
                                else
                                {
                                    Session["CallBack_Condition"] = Session["CallBack_Condition"] + " AND Campaign_Mapping.Campaign_Id IN (SELECT Campaign_Id FROM Campaign_Master WHERE Status = 1 AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + ") ";
                                }
                                // Redirect(..., false) does not end the response, but no
                                // statements follow in this branch. No_CRM "No" leads to
                                // intermidate.aspx and "Yes" to AgentConsoleType2.aspx.
                                if (dt.Rows[0]["No_CRM"].ToString() == "No")
                                {
                                    Response.Redirect("intermidate.aspx", false);
                                }
                                else
                                {
                                    Response.Redirect("AgentConsoleType2.aspx", false);
                                }
                            }
                            else
                            {
                                // The extension comes from the list when one is selected,
                                // otherwise from the number detected for the computer.
                                if (ddlExtention.SelectedIndex > 0)
                                {
                                    Session["Extention_No"] = ddlExtention.SelectedValue;
                                }
                                else
                                {
                                    Session["Extention_No"] = lblExtentionNo.Text;
                                }

                                // The process comes from the list, or, when none is selected, from
                                // the Process row whose name equals the label from ProcessName.
                                if(ddlProcess.SelectedIndex > 0)
                                {
                                    Session["UniquePid"] = Session["pid"] = FunctionClassObj.StringToInt(ddlProcess.SelectedValue).ToString();
                                }
                                else
                                {
                                    Session["UniquePid"] = Session["pid"] = FunctionClassObj.ExecuteScalarString("SELECT Pid FROM Process WHERE Process_Name = '" + SqlText(lblProcessName.Text.Trim()) + "'");
                                }


                                // From here the sequence matches the branch above: hours check,
                                // AuthenticateAgent, then the callback conditions. Only the
                                // redirect choice is made differently.
                                Session["LoginTime"] = DateTime.Now.ToString("dd/MM/yy HH:mm");

                                if (FunctionClassObj.ExecuteScalar("SELECT CASE WHEN CONVERT(TIME(0),from_hrs)<=CONVERT(TIME(0),GETDATE()) AND CONVERT(TIME(0),to_hrs)>=CONVERT(TIME(0),GETDATE()) THEN 1 ELSE 0 END FROM Campaign_Master WHERE Campaign_Id IN(" + Convert.ToString(Session["CampaignId"]) + ")") <= 0)
                                {
                                    DisplayMessage("Campaign login time out of range");
                                    return;
                                }
                                if (!AuthenticateAgent())
                                {
                                    return;
                                }
                                if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_AgentMapping,'False') FROM Process WHERE Pid = " + Convert.ToString(Session["pid"]) + "")))
                                {
                                    Session["CallBack_Condition"] = " AND (( Agent_Id  IS NULL OR Map_To_Agent = 0 OR Map_To_Agent is NULL) OR (Map_To_Agent = 1 and  Agent_Id = '" + SqlText(Session["Agent_Name"]) + "'))";
                                }
                                else
                                {
                                    Session["CallBack_Condition"] = string.Empty;
                                }
                                // Unlike the branch above, there is no else here, so with
                                // Callback_FromAnyCampaign on, the condition carries no campaign
                                // restriction at all.
                                if (!Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_FromAnyCampaign,'False') FROM Process WHERE Pid = " + Convert.ToString(Session["Pid"]) + "")))
                                {
                                    Session["CallBack_Condition"] = Session["CallBack_Condition"] + " AND Campaign_Mapping.Campaign_Id IN (" + Convert.ToString(Session["lstCamapignId"]) + ")";
                                }

                                // The same mapping as above, read from the extension row itself:
                                // No_CRM = 1 leads to AgentConsoleType2.aspx, anything else to
                                // intermidate.aspx.
                                if (FunctionClassObj.ExecuteScalar("SELECT Count(No_CRM) FROM Admin_Extention_Master WHERE No_CRM = 1 AND Extention_No = '" + SqlText(Session["Extention_No"]) + "'") > 0)
                                {
                                    Response.Redirect("AgentConsoleType2.aspx", false);
                                }
                                else
                                {
                                    Response.Redirect("intermidate.aspx", false);
                                }
                            }
                        }
                        else
                        {
                            DisplayMessage("No coressponding active process found.");
                        }
                    }
                    else
                    {
                        //Campaign None Block
                        if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_AgentMapping,'False') FROM Process WHERE pid = " + Convert.ToString(Session["pid"]) + "")))
                        { Session["CallBack_Condition"] = " AND Agent_Id = '" + SqlText(Session["Agent_Name"]) + "'"; }
                        else { Session["CallBack_Condition"] = string.Empty; }
                        // Index 0 is the placeholder. The extension must also be a row with
                        // Computer_Name 0, Pid 0 and no agent before it is accepted.
                        if (ddlExtention.SelectedIndex == 0)
                        {                                
                            DisplayMessage("Extention number required.");
                        }
                        else if (FunctionClassObj.ExecuteScalar("SELECT Count(Extention_No) FROM Admin_Extention_Master WHERE Computer_Name = 0 AND Pid = 0 AND Agent_Name IS NULL AND Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'") > 0)
                        {
                            // Only after this second lookup finds the extension are the campaign
                            // hours and AuthenticateAgent run. No redirect follows in this block.
                            if (FunctionClassObj.ExecuteScalar("SELECT Count(Extention_No) FROM Admin_Extention_Master WHERE Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'") > 0)
                            {
                                Session["Extention_No"] = ddlExtention.SelectedValue;
                                if (FunctionClassObj.ExecuteScalar("SELECT CASE WHEN CONVERT(TIME(0),from_hrs)<=CONVERT(TIME(0),GETDATE()) AND CONVERT(TIME(0),to_hrs)>=CONVERT(TIME(0),GETDATE()) THEN 1 ELSE 0 END FROM Campaign_Master WHERE Campaign_Id IN(" + Convert.ToString(Session["CampaignId"]) + ")") <= 0)
                                {
                                    
                                    DisplayMessage("Campaign login time out of range");                                        
                                    return;
                                }
                                if (!AuthenticateAgent())
                                {
                                    return;
                                }
                            }
                            else
                            {
                                DisplayMessage("Extention not found!!");                                    
                            }
                        }
                        else
                        {
                            DisplayMessage("Invalid extention!!");
                        }
                        // This runs whichever message the steps above showed, and compares the
                        // campaign as a quoted single value rather than an IN list.
                        if (!Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Callback_FromAnyCampaign,'False') FROM Process WHERE pid = " + Convert.ToString(Session["pid"]) + "")))
                        {
                            Session["CallBack_Condition"] = Session["CallBack_Condition"] + " AND Campaign_Mapping.Campaign_Id = '" + Convert.ToString(Session["CampaignId"]) + "'";
                        }
                    }
                }
                else
                {
                    DisplayMessage(txtUserName.Text.Trim() + " Already Logged In.");
                }
            }
            else
            {
                // The limit shown in the message is Max_Agent passed through EncryptString, the
                // same conversion used in the comparison above.
                DisplayMessage("Max. No. of Agents " + FunctionClassObj.EncryptString(FunctionClassObj.ExecuteScalarString("SELECT TOP 1 Max_Agent FROM Company_Setup")) + " are Already Logged In.");                    
            }
        }
        else
        {
            DisplayMessage("Please check Wrong Agent Name or Password !!");
        }            
    }    
    /// <summary>
    /// Admin login. A fixed "admin" name with the master password skips User_Master entirely; any
    /// other name goes through the User_Master checks. Both paths fill Session with the user id and
    /// name, plus comma lists of allowed process and campaign ids starting with "0", before
    /// redirecting to the admin default page.
    /// </summary>
    protected void imgBtnLoginAdmin_Click(object sender, ImageClickEventArgs e)
    {
        try
        {
            Session["FirstLogin"] = "True";
            Session["AmcExpire"] = "False";
            // The name is matched case-insensitively after trimming and removing apostrophes, and
            // the password must equal MasterPassword exactly after the same trimming.
            if (AdminUserName.Text.Trim().Replace("'", "").ToLower().CompareTo("admin") == 0 && AdminPassword.Text.Trim().Replace("'", "").CompareTo(FunctionClassObj.MasterPassword()) == 0)
            {
                FormsAuthentication.RedirectFromLoginPage(AdminUserName.Text, false);
                Session["UserId"] = FunctionClassObj.ExecuteScalarString("SELECT User_Id FROM User_Master WHERE User_Name = 'admin'");
                Session["UserName"] = "admin";
                Session["BranchId"] = string.Empty;
                Session["isSuperAdmin"] = "True";
                Session["UserProcessId"] = "0";
                Session["IsTeamLeader"] = "False";
                Session["TMSPassword"] = AdminPassword.Text.Trim().Replace("'","");               
                // Every process id is appended, so with Pids 1 and 2 UserProcessId becomes
                // "0,1,2".
                dtTemp = FunctionClassObj.GetData("SELECT PId FROM Process");
                for (int i = 0; i < dtTemp.Rows.Count; i++)
                {
                    Session["UserProcessId"] = Convert.ToString(Session["UserProcessId"]) + "," + dtTemp.Rows[i][0].ToString();
                }

                Session["UserCampaignId"] = "0";
                // UserName was just set to "admin", so this always reloads dtTemp with every
                // campaign id before the loop below.
                if (Convert.ToString(Session["UserName"]) == "admin")
                {
                    dtTemp = FunctionClassObj.GetData("SELECT Campaign_id FROM Campaign_master");
                }

                for (int i = 0; i < dtTemp.Rows.Count; i++)
                {
                    Session["UserCampaignId"] = Convert.ToString(Session["UserCampaignId"]) + "," + dtTemp.Rows[i][0].ToString();
                }
                // Redirect with false lets the lines after it run, so CheckOnlineRegistration
                // still executes before the method returns.
                Response.Redirect("~//Admin//Default.aspx", false);
                FunctionClassObj.CheckOnlineRegistration(out status);
                return;
            }
            FunctionClassObj.CheckOnlineRegistration(out status);
            DataTable dt;
            // In directory mode only the name and Disable = 0 are checked here; otherwise the hash
            // of the trimmed password, with apostrophes removed, must match User_Pwd.
            // Pwd_Change_Days is the whole number of days since the last change.
            if (Authenticate_with_active_directory.Checked)
            {
               dt = FunctionClassObj.GetData("SELECT User_Id,User_Name,User_Pwd,Pwd_Change_On,datediff(dd,Pwd_Change_On,GETDATE()) Pwd_Change_Days,IsTeamLeader,User_Login_IP FROM User_Master WHERE User_Name = '" + AdminUserName.Text.Trim().Replace("'", "") + "' AND Disable = 0");
            }
            else
            {
                dt = FunctionClassObj.GetData("SELECT User_Id,User_Name,User_Pwd,Pwd_Change_On,datediff(dd,Pwd_Change_On,GETDATE()) Pwd_Change_Days,IsTeamLeader,User_Login_IP FROM User_Master WHERE User_Name = '" + AdminUserName.Text.Trim().Replace("'", "") + "' AND Disable = 0 AND User_Pwd = '" + FunctionClassObj.GetHash(AdminPassword.Text.Trim().Replace("'", "")) + "'");
            }
            if (dt.Rows.Count > 0)
            {
                // UserId is put into Session before the redirect, because imgBtnSave_Click's admin
                // branch reads Session["UserId"] to know whose password to change.
                if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Admin_Reset_Pwd,'false') FROM Company_Setup")) && string.IsNullOrEmpty(dt.Rows[0]["Pwd_Change_On"].ToString()))
                {
                    Session["UserId"] = dt.Rows[0]["User_Id"].ToString();
                    Response.Redirect("Login.aspx?Module=admin&Action=changepassword", true);
                }
                else if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Admin_Reset_Pwd,'false') FROM Company_Setup")) && FunctionClassObj.StringToInt(dt.Rows[0]["Pwd_Change_Days"].ToString()) >= FunctionClassObj.ExecuteScalar("SELECT ISNULL(Admin_Reset_Pwd_Days,0) FROM Company_Setup"))
                {
                    Session["UserId"] = dt.Rows[0]["User_Id"].ToString();
                    Response.Redirect("Login.aspx?Module=admin&Action=changepassword", true);
                }

                // The domain check runs only after the password-age redirects. A failure reopens
                // the admin panel through Viewdiv so the message is seen.
                if (Authenticate_with_active_directory.Checked && !FunctionClassObj.ValidateUserWithActiveDirectory(AdminUserName.Text, AdminPassword.Text))
                {
                    DisplayMessage("Validation fail on domain server");
                    ScriptManager.RegisterClientScriptBlock(Page, GetType(), "set", "Viewdiv('adminclick',2);", true);
                    return;
                }

                // An empty User_Login_IP allows any computer. Otherwise the stored text must
                // contain this computer's name as a substring, for example "PC1;PC2" allows "PC1".
                if (dt.Rows[0]["User_Login_IP"].ToString() != "" && !dt.Rows[0]["User_Login_IP"].ToString().Contains(lblComputerName.Text))
                {
                    DisplayMessage("You are not allowed to login on this computer !!");
                    ScriptManager.RegisterClientScriptBlock(Page, GetType(), "set", "Viewdiv('adminclick',2);", true);
                    return;
                }

                // User_Id "1" is governed by the admin multi-login flag and every other user by
                // the user flag. When the relevant flag is off, a CheckUserAlreadyLogin result of
                // 2 blocks the login.
                if (!FunctionClassObj.StringToBoolean(admin_multi_login.Value)  && dt.Rows[0]["User_Id"].ToString() == "1")
                {
                    if (CheckUserAlreadyLogin("Login", AdminUserName.Text, lblComputerName.Text) == 2)
                    {
                        DisplayMessage("User already login !!");
                        return;
                    }
                }
                else if (!FunctionClassObj.StringToBoolean(user_multi_login.Value) && dt.Rows[0]["User_Id"].ToString() != "1")
                {
                    if (CheckUserAlreadyLogin("Login", AdminUserName.Text, lblComputerName.Text) == 2)
                    {
                        DisplayMessage("User already login !!");
                        return;
                    }
                }
                Session["isSuperAdmin"] = "false";
                FormsAuthentication.RedirectFromLoginPage(AdminUserName.Text, false);
                Session["UserId"] = dt.Rows[0]["User_Id"].ToString();
                Session["UserName"] = dt.Rows[0]["User_Name"].ToString();
                Session["isSuperAdmin"] = "False";
                Session["BranchId"] = string.Empty;
                Session["IsTeamLeader"] = dt.Rows[0]["IsTeamLeader"].ToString();
                // Unlike the master-password path, this stores the hash of the typed password
                // rather than the text itself.
                Session["TMSPassword"] = FunctionClassObj.GetHash(AdminPassword.Text.Trim().Replace("'", ""));

                // Every successful login is logged with "Login:" and the user name, plus the
                // computer name from the label.
                FunctionClassObj.ExecuteCommand("INSERT INTO User_Log(User_Id,Log_Date,Log_Desc,UserIp) values('" + SqlText(Session["UserId"]) + "',GetDate(),'Login:" + SqlText(dt.Rows[0]["User_Name"]) + "','" + SqlText(lblComputerName.Text) + "')");
                // Non-admin users get "0" followed by their Branch_User ids, for example "0,4,9".
                // The admin user keeps the empty BranchId set above.
                if (Convert.ToString(Session["UserName"]) != "admin")
                {
                    dt = FunctionClassObj.GetData("SELECT Branch_Id FROM Branch_User WHERE User_Id = " + Convert.ToString(Session["UserId"]));
                    Session["BranchId"] = "0";
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Session["BranchId"] = Convert.ToString(Session["BranchId"]) + "," + dt.Rows[i][0].ToString();
                    }
                }

                Session["UserProcessId"] = "0";
                if (Convert.ToString(Session["UserName"]) == "admin")
                {
                    dt = FunctionClassObj.GetData("SELECT PId FROM Process");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Session["UserProcessId"] = Convert.ToString(Session["UserProcessId"]) + "," + dt.Rows[i][0].ToString();
                    }
                }
                else
                {
                    // Non-admin users receive only the processes with View_Process = 1 in
                    // Process_Rights, and below, only the campaigns with View_Campaign = 1 in
                    // Campaign_Rights.
                    dt = FunctionClassObj.GetData("SELECT Process_Id FROM Process_Rights WHERE View_Process = 1 AND User_Id = " + Convert.ToString(Session["UserId"]));
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {

                        Session["UserProcessId"] = Convert.ToString(Session["UserProcessId"]) + "," + dt.Rows[i][0].ToString();
                    }
                }

                Session["UserCampaignId"] = "0";
                if (Convert.ToString(Session["UserName"]) == "admin")
                {
                    dt = FunctionClassObj.GetData("SELECT Campaign_id FROM Campaign_master");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Session["UserCampaignId"] = Convert.ToString(Session["UserCampaignId"]) + "," + dt.Rows[i][0].ToString();
                    }
                }
                else
                {
                    dt = FunctionClassObj.GetData("SELECT Campaign_id FROM Campaign_Rights WHERE View_Campaign = 1 AND User_Id = " + Convert.ToString(Session["UserId"]));
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Session["UserCampaignId"] = Convert.ToString(Session["UserCampaignId"]) + "," + dt.Rows[i][0].ToString();
                    }
                }


                // An expired demo or status-"3" copy still logs in, but with AmcExpire set to
                // "True", and lands on the AboutUs page instead of the normal default page.
                if (FunctionClassObj.isDemoCopyOfSoftware(out status) || status == "3")
                {
                    if (FunctionClassObj.isAMCExpired())
                    {
                        Session["AmcExpire"] = "True";
                        FormsAuthentication.RedirectFromLoginPage(AdminUserName.Text, false);
                        Response.Redirect("~/Admin/Default.aspx?PageName=AboutUs.aspx", true);
                        return;
                    }
                }

                Response.Redirect("~//Admin//Default.aspx", false);

            }
            else
            {
                DisplayMessage("Please check Wrong User Name or Password !!");
                ScriptManager.RegisterClientScriptBlock(Page, GetType(), "set", "Viewdiv('adminclick',2);", true);
            }
        }
        catch (Exception ex)
        {
            // Failures are shown directly in the error panel, without reopening the admin panel as
            // the other admin messages do.
            ShowError.Visible = true;
            ErrorMessage.Text = "Error : " + ex.Message;
        }
    }
    /// <summary>
    /// Every message path in this page goes through here or sets the same two controls directly;
    /// Page_Load hides the panel again on the next request.
    /// </summary>
    protected void DisplayMessage(string msg)
    {        
        ShowError.Visible = true;        
        ErrorMessage.Text = msg;
    }
    /// <summary>
    /// Doubles apostrophes so a value can sit inside a quoted SQL literal, for example O'Neil
    /// becomes O''Neil. Convert.ToString turns null into an empty string, so missing Session values
    /// give ''.
    /// </summary>
    private static string SqlText(object value)
    {
        return Convert.ToString(value).Replace("'", "''");
    }
    /// <summary>
    /// Saves the new password from the popup. The Module query string picks agent or admin, and any
    /// other value does nothing. Session["Agent_Name"] or Session["UserId"] must have been set by
    /// the login redirect; if it is null, ToString throws, since this handler has no catch.
    /// </summary>
    protected void imgBtnSave_Click(object sender, ImageClickEventArgs e)
    {
        string Id;
        if (Convert.ToString(Request.QueryString["Module"]) == "agent")
        {
            Id = Session["Agent_Name"].ToString();
            // The name goes as a parameter; both passwords are hashed without apostrophes, as the login hashes them.
            Dictionary<string, object> agentParameters = new Dictionary<string, object> { { "@Agent_Name", Id },
                { "@Old_Pwd", FunctionClassObj.GetHash(txtOldPassword.Text.Trim().Replace("'", "")) }, { "@New_Pwd", FunctionClassObj.GetHash(txtNewPassword.Text.Trim().Replace("'", "")) } };
            // The old password must match before anything else is checked; the same parameters are
            // reused for every statement below.
            if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Agent_Master WHERE Agent_Name = @Agent_Name AND Agent_Pwd = @Old_Pwd", agentParameters) > 0)
            {
                if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Is_Previous_Pwd_Agent,'False') FROM Company_Setup")))
                {                    
                    // When Is_Previous_Pwd_Agent is on, a new hash equal to any hash logged for
                    // this name in Password_Log is rejected.
                    if (FunctionClassObj.ExecuteScalar("SELECT Count(Login_Id) FROM Password_Log WHERE Login_Id = @Agent_Name AND Password = @New_Pwd", agentParameters) > 0)
                    {
                        lblMessage.Text = "You can not use your any of last Passwords.";
                        Div1.Visible = true;
                        ModalPopupExtender2.Show();
                        return;
                    }
                }

                // The old password is checked again in the WHERE, so a row count of 0 means no
                // change was made. Password_Log then records the old hash, which is what the
                // previous-password check compares against.
                if (FunctionClassObj.ExecuteCommand("UPDATE Admin_Agent_Master SET Agent_Pwd = @New_Pwd,Pwd_Change_On = GETDATE() WHERE Agent_Name = @Agent_Name AND Agent_Pwd = @Old_Pwd", agentParameters) > 0)
                {
                    FunctionClassObj.ExecuteCommand("INSERT INTO Password_Log Values(GETDATE(),@Agent_Name,@Old_Pwd)", agentParameters);
                    // Clearing the name means a repeated save cannot reuse it; Redirect without a
                    // second argument ends the response here.
                    Session["Agent_Name"] = null;
                    Response.Redirect("Login.aspx");
                }
                else
                {
                    lblMessage.Text = "Please recheck old password or login with a valid agent name ";
                    Div1.Visible = true;
                    ModalPopupExtender2.Show();
                }
            }
            else
            {
                lblMessage.Text = "Please recheck old password or login with a valid agent name ";
                Div1.Visible = true;
                ModalPopupExtender2.Show();
            }
        }
        else if (Convert.ToString(Request.QueryString["Module"]) == "admin")
        {
            Id = Session["UserId"].ToString();
            // Same sequence as the agent branch, keyed by User_Id: old hash check, optional
            // Is_Previous_Pwd_Admin history check, conditional update, then logging of the old
            // hash.
            if (FunctionClassObj.ExecuteScalar("SELECT Count(User_Id) FROM User_Master WHERE User_Id = '" + Id + "' AND User_Pwd = '" + FunctionClassObj.GetHash(txtOldPassword.Text.Trim().Replace("'", "")) + "'") > 0)
            {
                if (Convert.ToBoolean(FunctionClassObj.ExecuteScalarString("SELECT isNull(Is_Previous_Pwd_Admin,'False') FROM Company_Setup")))
                {
                    if (FunctionClassObj.ExecuteScalar("SELECT Count(Login_Id) FROM Password_Log WHERE Login_Id = '" + Id + "' AND Password = '" + FunctionClassObj.GetHash(txtNewPassword.Text.Trim().Replace("'", "")) + "'") > 0)
                    {
                        lblMessage.Text = "You can not use your last Passwords.";
                        Div1.Visible = true;
                        ModalPopupExtender2.Show();
                        return;
                    }
                }

                if (FunctionClassObj.ExecuteCommand("UPDATE User_Master SET User_Pwd = '" + FunctionClassObj.GetHash(txtNewPassword.Text.Trim().Replace("'", "")) + "',Pwd_Change_On = GETDATE() WHERE User_Id = '" + Id + "' AND User_Pwd = '" + FunctionClassObj.GetHash(txtOldPassword.Text.Trim().Replace("'", "")) + "'") > 0)
                {
                    FunctionClassObj.ExecuteCommand("INSERT INTO Password_Log Values(GETDATE(),'" + Id + "','" + FunctionClassObj.GetHash(txtOldPassword.Text.Trim().Replace("'", "")) + "')");
                    Session["UserId"] = null;
                    Response.Redirect("Login.aspx");
                }
                else
                {
                    lblMessage.Text = "Please recheck old password or login with a valid user name ";
                    Div1.Visible = true;
                    ModalPopupExtender2.Show();
                }
            }
            else
            {
                lblMessage.Text = "Please recheck old password or login with a valid user name";
                Div1.Visible = true;
                ModalPopupExtender2.Show();
            }
        }
    }
    /// <summary>
    /// Rebinds the campaigns for the newly chosen process and preselects its default. When a user
    /// name is typed, the agent's own Admin_Agent_Campaign entries replace that selection.
    /// </summary>
    protected void ddlProcess_SelectedIndexChanged(object sender, EventArgs e)
    {
        FunctionClassObj.BindListBox(ref ddlCampaign, sqlQueryBindCampaign + " AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " ORDER BY Campaign_Name ");
        FunctionClassObj.SelectValue(ref ddlCampaign, FunctionClassObj.ExecuteScalarString("SELECT Campaign_Id FROM Campaign_Master WHERE Default_Campaign = 1 AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')"));
        
        // The agent's own campaign list wins over the default here, unlike Page_Load and
        // txtUserName_TextChanged, which use it only when no default was selected.
        if (!string.IsNullOrEmpty(txtUserName.Text))
        {
            foreach (ListItem li in ddlCampaign.Items)
            {
                li.Selected = false;
            }

            dtTemp = FunctionClassObj.GetData("SELECT Campaign_Id FROM Admin_Agent_Campaign WHERE Agent_Name = '" + txtUserName.Text.Replace("'", "").Trim() + "'");
            foreach (DataRow dr in dtTemp.Rows)
            {
                foreach (ListItem li in ddlCampaign.Items)
                {
                    if (li.Value == dr[0].ToString())
                    {
                        li.Selected = true;
                    }
                }
            }
        }

        // The list is locked only when something ended up selected, so an agent with no default
        // and no assigned campaigns can still choose.
        if (ddlCampaign.SelectedIndex > 0)
        {
            ddlCampaign.Enabled = false;
        }
        else
        {
            ddlCampaign.Enabled = true;
        }

        checkMultiSelectCampaign();
    }
    /// <summary>
    /// Fills the extension, process and campaign lists from the agent's stored settings as soon as
    /// a name is typed. It then shows only the lists that stay editable and moves focus to the next
    /// field to fill. Errors go to the message panel.
    /// </summary>
    protected void txtUserName_TextChanged(object sender, EventArgs e)
    {
        try
        {
            if (FunctionClassObj.ExecuteScalar("SELECT Count(Agent_Name) FROM Admin_Agent_Master WHERE Disable = 0 AND Agent_Name = '" + txtUserName.Text.Replace("'", "''") + "'") > 0)
            {
                string getExtention = FunctionClassObj.ExecuteScalarString("SELECT ExtentionNo FROM Admin_Agent_Master WHERE Agent_Name = '" + txtUserName.Text.Replace("'","''") + "' AND ExtentionNo <> '--Select--'");

                if (!string.IsNullOrEmpty(getExtention))
                {
                    lblExtentionNo.Text = getExtention;
                    ddlExtention.Items.Clear();
                    ddlExtention.Items.Add("--Select--");
                    ddlExtention.Items.Add(lblExtentionNo.Text);
                    ddlExtention.SelectedValue = lblExtentionNo.Text;

                    if (ddlExtention.SelectedIndex > 0)
                    {
                        ddlExtention.Enabled = false;
                    }
                    else
                    {
                        ddlExtention.Enabled = true;
                    }
                }
                else if(lblExtentionNo.Text == "")
                {
                    // With no stored extension and none detected for the computer, the selection
                    // is cleared so the checks below offer the free-extension list.
                    ddlExtention.SelectedIndex = -1;
                }

                dtTemp = FunctionClassObj.GetData("SELECT Pid,Campaign_Id FROM Admin_Agent_Master WHERE Agent_Name = '" + txtUserName.Text.Replace("'", "''") + "' AND Pid <> 0 ");
                if (dtTemp.Rows.Count > 0)
                {
                    FunctionClassObj.SelectValue(ref ddlProcess, dtTemp.Rows[0]["Pid"].ToString());
                    // The campaign list is the process's current campaigns combined by UNION with
                    // every campaign assigned to the agent, even those of other processes or
                    // outside their date window.
                    FunctionClassObj.BindListBox(ref ddlCampaign, sqlQueryBindCampaign + " AND Process_Id = " + dtTemp.Rows[0]["Pid"].ToString() + " UNION SELECT Campaign_Master.Campaign_Id,Campaign_Name FROM Campaign_Master JOIN Admin_Agent_Campaign ON Admin_Agent_Campaign.Campaign_Id=Campaign_Master.Campaign_Id Where Agent_Name='" + txtUserName.Text.Replace("'", "").Trim() + "'");
                    FunctionClassObj.SelectValue(ref ddlCampaign, FunctionClassObj.ExecuteScalarString("SELECT Campaign_Id FROM Campaign_Master WHERE Default_Campaign = 1 AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')"));

                    if (ddlCampaign.SelectedIndex == 0)
                    {
                        foreach (ListItem li in ddlCampaign.Items)
                        {
                            li.Selected = false;
                        }

                        dtTemp = FunctionClassObj.GetData("SELECT Campaign_Id FROM Admin_Agent_Campaign WHERE Agent_Name = '" + txtUserName.Text.Replace("'", "").Trim() + "'");
                        foreach (DataRow dr in dtTemp.Rows)
                        {
                            foreach (ListItem li in ddlCampaign.Items)
                            {
                                if (li.Value == dr[0].ToString())
                                {
                                    li.Selected = true;
                                }
                            }
                        }
                    }

                    if (ddlProcess.SelectedIndex > 0)
                    {
                        ddlProcess.Enabled = false;

                        if (lblExtentionNo.Text != ddlExtention.SelectedValue)
                        {
                            FunctionClassObj.BindDropDown(ref ddlExtention, "SELECT Extention_No,Extention_No Ext_No From Admin_Extention_Master Where pid = '" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "' AND (Agent_Name = '' or Agent_Name IS NULL) Order By Extention_No");
                            ddlExtention.Enabled = true;
                        }
                    }
                    else
                    {
                        ddlProcess.Enabled = true;
                    }

                    if (ddlCampaign.SelectedIndex > 0)
                    {
                        ddlCampaign.Enabled = false;
                    }
                    else
                    {
                        ddlCampaign.Enabled = true;
                    }
                }
                else
                {
                    // An agent without a bound process gets no process preselected and a campaign
                    // list holding only the placeholder, until a process is picked.
                    ddlProcess.SelectedIndex = -1;
                    ddlCampaign.Items.Clear();
                    ddlCampaign.Items.Add("--Select--");
                }

                // A selected extension that differs from the label is replaced by the list of free
                // extensions with pid above 0, which clears the earlier choice.
                if (lblExtentionNo.Text != ddlExtention.SelectedValue && ddlExtention.SelectedIndex > 0)
                {
                    FunctionClassObj.BindDropDown(ref ddlExtention, "SELECT Extention_No,Extention_No Ext_No From Admin_Extention_Master Where pid > 0 AND (Computer_Name ='' or Computer_Name ='0' or Computer_Name IS NULL) Order By Extention_No");
                    ddlExtention.Enabled = true;
                }
                checkMultiSelectCampaign();

                // When no real extension is selected and the list holds at most the placeholder,
                // it is filled with the free extensions so there is something to pick.
                if (ddlExtention.SelectedIndex <= 0)
                {
                    if(ddlExtention.Items.Count <= 1)
                    {
                        FunctionClassObj.BindDropDown(ref ddlExtention, "SELECT Extention_No,Extention_No Ext_No From Admin_Extention_Master Where pid > 0 AND (Computer_Name ='' or Computer_Name ='0' or Computer_Name IS NULL) Order By Extention_No");
                    }

                    ddlExtention.Enabled = true;
                }
                if (ddlProcess.SelectedIndex <= 0)
                {
                    ddlProcess.Enabled = true;
                }
                if (ddlCampaign.SelectedIndex <= 0)
                {
                    ddlCampaign.Enabled = true;
                }

                // A locked list is hidden by its list item. Each enabled list calls Focus in turn,
                // so the last enabled one among extension, process and campaign gets focus.
                if (!ddlExtention.Enabled)
                {
                    liExtention.Style.Add("display", "none");
                }
                else
                {
                    liExtention.Style.Add("display", "block");
                    ddlExtention.Focus();
                }

                if (!ddlProcess.Enabled)
                {
                    liProcess.Style.Add("display", "none");
                }
                else
                {
                    liProcess.Style.Add("display", "block");
                    ddlProcess.Focus();
                }


                if (!ddlCampaign.Enabled)
                {
                    liCampaign.Style.Add("display", "none");
                }
                else
                {
                    liCampaign.Style.Add("display", "block");
                    ddlCampaign.Focus();
                }

                // When all three lists are still open, focus goes to the password box instead of
                // the campaign list.
                if (ddlExtention.Enabled && ddlProcess.Enabled && ddlCampaign.Enabled)
                {
                    txtPassword.Focus();
                }
            }
            else
            {
                DisplayMessage("Either agent name not exists or is not active.");
            }
        }
        catch (Exception ex)
        {
            DisplayMessage("Error : " + ex.Message);
        }
    }
    /// <summary>
    /// Accepts only an extension row with a non-null Computer_Name and no agent. It then selects
    /// the extension's own process, rebinds that process's campaigns and preselects the default.
    /// </summary>
    protected void ddlExtention_SelectedIndexChanged(object sender, EventArgs e)
    {

        if (FunctionClassObj.ExecuteScalar("SELECT Count(Computer_Name) FROM Admin_Extention_Master WHERE Extention_no = '" + SqlText(ddlExtention.SelectedValue) + "' AND (Agent_Name is null or Agent_Name = '')") == 0)
        {
            DisplayMessage("Please check either Extension No. not exists or assigned to another computer.");            
            return;
        }
        // When the extension has no matching Process row, the process and campaign lists are left
        // as they were, and only the lock and selection mode below are refreshed.
        dtTemp = FunctionClassObj.GetData("SELECT Process_Name,Process.pid FROM Process JOIN Admin_Extention_Master ON Admin_Extention_Master.Pid = Process.Pid WHERE Admin_Extention_Master.Extention_No = '" + SqlText(ddlExtention.SelectedValue) + "'");
        if (dtTemp.Rows.Count > 0)
        {
            FunctionClassObj.SelectValue(ref ddlProcess, dtTemp.Rows[0]["pid"].ToString());
            FunctionClassObj.BindListBox(ref ddlCampaign, sqlQueryBindCampaign + " AND Process_Id = " + dtTemp.Rows[0]["Pid"].ToString() + " ORDER BY Campaign_Name");
            FunctionClassObj.SelectValue(ref ddlCampaign, FunctionClassObj.ExecuteScalarString("SELECT Campaign_Id FROM Campaign_Master WHERE Default_Campaign = 1 AND Process_Id = " + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + " AND ((StartDate <= CONVERT(varchar(10),GETDATE(),101) AND EndDate >= CONVERT(varchar(10),GETDATE(),101)) OR  Campaign_Master.Type = 'Inbound')"));
        }

        if (ddlProcess.SelectedIndex > 0)
        {
            ddlProcess.Enabled = false;
        }
        else
        {
            ddlProcess.Enabled = true;
        }

        // Called before the campaign lock so that the selection mode matches the process chosen
        // just above.
        checkMultiSelectCampaign();

        if (ddlCampaign.SelectedIndex > 0)
        {
            ddlCampaign.Enabled = false;
        }
        else
        {
            ddlCampaign.Enabled = true;
        }
    }
    /// <summary>
    /// Lets the campaign list accept several selections when the selected process has
    /// IsMulti_ACD_Login = 1, and one otherwise. A blank selection converts through StringToInt and
    /// then decides the mode the same way.
    /// </summary>
    public void checkMultiSelectCampaign()
    {
        if (FunctionClassObj.ExecuteScalar("SELECT COUNT(IsMulti_ACD_Login) FROM Process WHERE IsMulti_ACD_Login = 1 AND Pid = '" + FunctionClassObj.StringToInt(ddlProcess.SelectedValue) + "'") > 0)
        {
            ddlCampaign.SelectionMode = ListSelectionMode.Multiple;
        }
        else
        {
            ddlCampaign.SelectionMode = ListSelectionMode.Single;
        }
    }
}
