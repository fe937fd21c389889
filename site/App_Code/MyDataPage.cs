using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.SessionState;

/// <summary>
/// Base page of Login, Dashboard, Radiate_InsertRecord and Qa_Default2: the data helper, and what
/// the requesting computer is bound to (its extension in Admin_Extention_Master.Computer_Name).
/// </summary>
public class MyDataPage : GetIPAddress
{
    public FunctionClass FunctionClassObj = new FunctionClass();
    public DataTable dtTemp;

    public string RequestingComputer()
    {
        return MyIPAddress();
    }

    /// <summary>
    /// The extension bound to this computer, or "".
    /// </summary>
    public string ExtentionNo()
    {
        return Convert.ToString(FunctionClassObj.ExecuteScalarWithParameters("SELECT Extention_No FROM Admin_Extention_Master WHERE Computer_Name = @Computer_Name",
            new Dictionary<string, object> { { "@Computer_Name", RequestingComputer() } }));
    }

    /// <summary>
    /// The process of this computer's extension, or "None".
    /// </summary>
    public string ProcessName()
    {
        string processName = Convert.ToString(FunctionClassObj.ExecuteScalarWithParameters("SELECT Process_Name FROM Process JOIN Admin_Extention_Master ON Admin_Extention_Master.Pid = Process.Pid WHERE Computer_Name = @Computer_Name",
            new Dictionary<string, object> { { "@Computer_Name", RequestingComputer() } }));
        return processName == "" ? "None" : processName;
    }

    /// <summary>
    /// The Pid of this computer's extension, or "".
    /// </summary>
    public string ProcessId()
    {
        return Convert.ToString(FunctionClassObj.ExecuteScalarWithParameters("SELECT Pid FROM Admin_Extention_Master WHERE Computer_Name = @Computer_Name",
            new Dictionary<string, object> { { "@Computer_Name", RequestingComputer() } }));
    }

    /// <summary>
    /// The process's code; null unless the process exists and is active.
    /// </summary>
    public string ProcessCode(string Pid)
    {
        object processCode = FunctionClassObj.ExecuteScalarWithParameters("SELECT Process_Code FROM Process WHERE Process_Status = 1 AND Pid = @Pid",
            new Dictionary<string, object> { { "@Pid", FunctionClassObj.StringToInt(Pid) } });
        return processCode == null ? null : Convert.ToString(processCode);
    }

    /// <summary>
    /// Where the user's latest "Action:User" row in User_Log (as the admin login writes it) was
    /// made within the session timeout: 2 from another computer, 1 from this one, 0 none.
    /// </summary>
    public int CheckUserAlreadyLogin(string Action, string UserName, string ComputerName)
    {
        object userIp = FunctionClassObj.ExecuteScalarWithParameters("SELECT TOP 1 UserIp FROM User_Log WHERE Log_Desc = @Log_Desc AND Log_Date > DATEADD(mi, @Minutes, GETDATE()) ORDER BY Log_Date DESC, Log_Id DESC",
            new Dictionary<string, object> { { "@Log_Desc", Action + ":" + UserName.Trim().Replace("'", "") }, { "@Minutes", -HttpContext.Current.Session.Timeout } });
        if (userIp == null)
        {
            return 0;
        }
        return Convert.ToString(userIp) == ComputerName ? 1 : 2;
    }

    /// <summary>
    /// Sets the CRM state of the session's extension through the UpdateCRMState procedure. Reads the
    /// session through HttpContext.Current, as logout.aspx calls it on a page it creates itself.
    /// </summary>
    public void UpdateCRMState(string State)
    {
        HttpSessionState session = HttpContext.Current.Session;
        FunctionClassObj.ExecuteScalarWithParameters("EXEC UpdateCRMState @State,@Extention_No,'','',@Agent_Name,@Pid,@Campaign_Id,'',0",
            new Dictionary<string, object>
            {
                { "@State", State },
                { "@Extention_No", Convert.ToString(session["Extention_No"]) },
                { "@Agent_Name", Convert.ToString(session["Agent_Name"]) },
                { "@Pid", FunctionClassObj.StringToInt(Convert.ToString(session["pid"])) },
                { "@Campaign_Id", FunctionClassObj.StringToInt(Convert.ToString(session["CampaignId"])) }
            });
    }
}
