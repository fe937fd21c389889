/*
 * Receives a JSON array of lead records in the body of a first (non-postback) request, saves each
 * record to one of two databases, and answers with a JSON array of per-record results. Page_Load
 * picks the target database: from 21:00 to 07:59 it alternates record by record using two counters
 * kept in application state, and at other hours it sends the whole request to the database whose
 * pending-count procedure returns the smaller number. Each record is validated, matched to a
 * master row by LEAP_AUTH_ID, inserted or updated, and then linked to a campaign and a daily file
 * through the mapping table. In the finally block, results are logged to a log table and written
 * to the response. The SQL helpers retry on deadlock error 1205; GetData, ExecuteScalarString,
 * ExecuteScalar and ExecuteCommand share the con and command fields, so calls on one page instance
 * must run one at a time.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using Newtonsoft.Json;

public partial class Radiate_InsertRecord : MyDataPage
{
    /// <summary>
    /// Pid is spliced into every table name, so with "1" the page reads and writes File_1_Master,
    /// Process_1_Master and Campaign_1_Mapping.
    /// </summary>
    string Pid = "1";
    /// <summary>
    /// Cid is the campaign id written to the mapping row. It is set from SKILL_GROUP for each
    /// record and keeps the previous record's value when SKILL_GROUP is neither "0" nor "1".
    /// </summary>
    string Cid = "1";
    string sPhoneNo = "";

    private string CallBackDateTime = null;
    bool UpdateExistingMasterData = true;
    private String PrimaryKey = "";
    private String PrimaryKeyValue = "";
    string strLEAP_AUTH_ID = "";
    /// <summary>
    /// File id written into mapping rows; its initial value is replaced by a queried id before the
    /// first mapping statement is built.
    /// </summary>
    string sFileId = "1";
    /// <summary>
    /// Holds the connection string that the cached sFileId came from. Starting as null forces a
    /// lookup for the first record, because the chosen connection string is never null.
    /// </summary>
    string sFileIdConnection = null;

    /// <summary>
    /// Holds one entry per processed record, plus one for an empty body or an outer failure. The
    /// finally block logs this list and serializes it as the whole response.
    /// </summary>
    List<clsResponse> ObjResponse = new List<clsResponse>();
    protected void Page_Load(object sender, EventArgs e)
    {
        // Application state survives across requests, so these counters carry the night-time
        // alternation from one request to the next; they are seeded with "0" on first use.
        if (Application["S1"] == null)
        {
            Application["S1"] = "0";
        }
        if (Application["S2"] == null)
        {
            Application["S2"] = "0";
        }

        string KBA_CON = "";
        // Only a first request is processed; a postback gets no output from this method.
        if (IsPostBack == false)
        {
            try
            {
                String PostedData = "";

                // The whole request body is read as text. An empty body skips all processing and
                // yields a single "No data Post" entry below.
                using (StreamReader inputStream = new StreamReader(Request.InputStream))
                {
                    PostedData = inputStream.ReadToEnd();
                }
                if (PostedData != "")
                {
                    // Json.NET maps each array element to an APIRecord, and absent properties stay
                    // null. A body that is not a JSON array throws, and the outer catch reports
                    // it.
                    List<APIRecord> objAPIRecords = JsonConvert.DeserializeObject<List<APIRecord>>(PostedData);

                    string sConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ToString();
                    string sConnectionString1 = System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString1"].ToString();

                    // Between 21:00 and 07:59 the shared counters are loaded for the per-record
                    // alternation below. At other hours one database is chosen for the whole
                    // request.
                    if ((DateTime.Now.Hour >= 21) || (DateTime.Now.Hour < 8))
                    {
                        S1 = FunctionClassObj.StringToInt(Convert.ToString(Application["S1"]));
                        S2 = FunctionClassObj.StringToInt(Convert.ToString(Application["S2"]));
                    }
                    else
                    {
                        // Each database runs the same stored procedure, and the one returning the
                        // smaller count gets the request. For example, counts 5 and 3 select
                        // ConnectionString1, while a tie selects ConnectionString.
                        int Cnt1 = this.ExecuteScalar(sConnectionString, "exec SP_IndimartLeadInsertDataPendencychek");
                        int Cnt2 = this.ExecuteScalar(sConnectionString1, "exec SP_IndimartLeadInsertDataPendencychek");
                        if (Cnt1 > Cnt2)
                        {
                            KBA_CON = sConnectionString1;
                        }
                        else
                        {
                            KBA_CON = sConnectionString;
                        }
                    }

                    for (int i = 0; i < objAPIRecords.Count; i++)
                    {
                        #region HoliDay AutoAllocation ON/OFF
                        // Night-time round robin: with S1 = 0 and S2 = 0 the first record goes to
                        // ConnectionString (S1 becomes 1), the next goes to ConnectionString1 (S2
                        // becomes 1), and so on alternately. The new values are written back to
                        // application state so the next request continues the sequence.
                        if ((DateTime.Now.Hour >= 21) || (DateTime.Now.Hour < 8))
                        {
                            if (S1 > S2)
                            {
                                KBA_CON = sConnectionString1;

                                S2++;
                                Application["S2"] = S2;
                            }
                            else
                            {
                                KBA_CON = sConnectionString;

                                S1++;
                                Application["S1"] = S1;
                            }
                        }
                        #endregion

                        try
                        {
                            // Kept in a field so the catch below can label a failed record even
                            // when the failure happened before the response entry was built.
                            strLEAP_AUTH_ID = objAPIRecords[i].LEAP_AUTH_ID;


                            // Both validation failures write their message to the output and
                            // throw, so the record is not saved and the catch reports it as
                            // Failed.
                            if (objAPIRecords[i].Primary_Mobile == "")
                            {
                                Response.Write("Primary_Mobile Required");
                                throw new Exception("Primary_Mobile Required");
                            }
                            else if (FunctionClassObj.IsPhoneNo(objAPIRecords[i].Primary_Mobile) == false)
                            {
                                Response.Write("Invalid Phone No.");
                                throw new Exception("Invalid Phone No.");
                            }
                            else
                            {
                                // Numbers of up to 10 characters are kept as sent. Longer ones
                                // keep their last 10: a 12-character number is cut with start 2
                                // and length 10, which drops a leading two-digit prefix.
                                if (objAPIRecords[i].Primary_Mobile.Length < 11)
                                {
                                    sPhoneNo = objAPIRecords[i].Primary_Mobile;
                                }
                                else
                                {
                                    sPhoneNo = FunctionClassObj.SubString(objAPIRecords[i].Primary_Mobile, objAPIRecords[i].Primary_Mobile.Length - 10, 10);
                                }


                                string sSaveServiceName = "External Interface";
                                #region Type Of Lead
                                string sSaveLeadType = "External Interface";
                                #endregion

                                // Only this value reaches the mapping row's Call_Again_Type;
                                // sSaveServiceName goes into SAN_FileName.
                                sSaveLeadType = "External API";

                                // The master row is matched on LEAP_AUTH_ID, and a null id is
                                // matched as an empty string.
                                PrimaryKey = "LEAP_AUTH_ID";
                                PrimaryKeyValue = strLEAP_AUTH_ID ?? "";

                                // The daily file name is the year, day and month digits in that
                                // order plus ".ei", so all records of one day share one
                                // File_Master row in each database.
                                string sFileDate = DateTime.Now.ToString("yyyyddMM") + ".ei";
                                #region FileId

                                string sSaveFileId;
                                // The file id is fetched from the database this record goes to, and
                                // reused while the following records go to the same one.
                                if (KBA_CON != sFileIdConnection)
                                {
                                    // Returns the File_Id of today's file name. When no such row
                                    // exists it inserts one first, so the first record of a day
                                    // creates it.
                                    sSaveFileId = " IF((SELECT Count(File_Id) FROM File_" + Pid + "_Master WHERE File_Name = '" + sFileDate + "') > 0)" +
                                   " BEGIN" +
                                   "    SELECT File_Id FROM File_" + Pid + "_Master WHERE File_Name = '" + sFileDate + "'" +
                                   "  END" +
                                   "  ELSE " +
                                   "  BEGIN " +
                                   " INSERT INTO File_" + Pid + "_Master(File_Name,Inserted_On,IsActive,Mark_For_Deletion) VALUES('" + sFileDate + "',GETDATE(),1,0)" +
                                   "    SELECT Scope_Identity() " +
                                   " END";

                                    //Check Exist or not..
                                    sFileId = ExecuteScalarString(KBA_CON, sSaveFileId);
                                    sFileIdConnection = KBA_CON;
                                }
                                #endregion

                                // SKILL_GROUP "1" maps to campaign 4 and "0" maps to campaign 1. A
                                // null SKILL_GROUP throws here, and the record is reported as
                                // Failed.
                                if (objAPIRecords[i].SKILL_GROUP.Replace("'", "''") == "1")
                                {
                                    this.Cid = "4";
                                }
                                else if (objAPIRecords[i].SKILL_GROUP.Replace("'", "''") == "0")
                                {
                                    this.Cid = "1";
                                }
                                int SAN_DNC = 0;

                                // A missing row gives a null scalar, which Convert.ToInt32 turns
                                // into 0, so 0 means no master row was found.
                                int iMasterId = Convert.ToInt32(this.ExecuteScalarWithParameters(KBA_CON, "SELECT master_id FROM Process_" + Pid + "_Master WHERE " + PrimaryKey + "= @PrimaryKeyValue",
                                    new Dictionary<string, object> { { "@PrimaryKeyValue", PrimaryKeyValue } }));

                                // The flag is true when a master row matched the LEAP_AUTH_ID. It
                                // decides whether the UPDATE branch is appended, and it decides
                                // the "update"/"insert" label in the response.
                                if (iMasterId > 0)
                                {
                                    UpdateExistingMasterData = true;
                                }
                                else
                                {
                                    UpdateExistingMasterData = false;
                                }

                                // Each record has its own callback time. An empty or missing value
                                // stays null and is stored as DBNull.
                                CallBackDateTime = null;
                                if (objAPIRecords[i].CallBackDateTime != "")
                                {


                                    CallBackDateTime = objAPIRecords[i].CallBackDateTime;

                                }

                                // The batch sets @Master_Id from the lookup and inserts a new
                                // master row when it is 0 or less, taking the new id from
                                // SCOPE_IDENTITY. The Phone_No clause is added only when
                                // PrimaryKey is Phone_No, which this page never sets, so here the
                                // test is on @Master_Id alone.
                                string sSaveInMaster = @"DECLARE @Master_Id Int; " +
                                                       " SET @Master_Id=" + iMasterId +
                                                       " IF ISNULL(@Master_Id,0)<=0 " + ((PrimaryKey == "Phone_No") ? " OR (SELECT Duplicate_No_In_Process FROM Process WHERE Pid = " + Pid + ") = 1" : "") + " BEGIN" +
                                                       " INSERT INTO Process_" + Pid + "_Master (SAN_InsertDate,SAN_FileName,Phone_No,SAN_DNC,USER_NAME,TITLE,DESCRIPTION,LEAP_AUTH_ID,GLUSR_USR_ID,S_Mobile,Secondary_Mobile,LEAD_TYPE,SKILL_GROUP";
                                #region fields of master


                                // Record values go in as @ parameters; only the service name and
                                // SAN_DNC, which are fixed in code, are written into the SQL text.
                                string sSaveInMasterString = sSaveInMaster +

                                ") VALUES(GETDATE(),'" + sSaveServiceName + "',@PhoneNo," + SAN_DNC + ",@UserName" +
                                               ",@Title,@Description" +
                                                ",@LeapAuthId,@GlusrUsrId" +
                                                ",@SMobile,@SecondaryMobile" +
                                                ",@LeadType,@SkillGroup";

                                sSaveInMasterString += "); SELECT @Master_Id = SCOPE_IDENTITY(); END ";

                                #endregion

                                if (UpdateExistingMasterData)
                                {
                                    // Present exactly when a master row was found. The ELSE branch
                                    // overwrites that row's fields with the posted values, and
                                    // @Master_Id keeps the found id for the mapping step.
                                    sSaveInMasterString += " ELSE " +
                                    " BEGIN UPDATE Process_" + Pid + "_Master SET SAN_FileName = '" + sSaveServiceName + "',SAN_InsertDate = GETDATE(),SAN_DNC = " + SAN_DNC + ",Phone_No=@PhoneNo" +
                                                 ",USER_NAME=@UserName" +
                                                ",TITLE=@Title,DESCRIPTION=@Description" +
                                                ",LEAP_AUTH_ID=@LeapAuthId,GLUSR_USR_ID=@GlusrUsrId" +
                                                ",S_Mobile=@SMobile,Secondary_Mobile=@SecondaryMobile" +
                                                ",LEAD_TYPE=@LeadType,SKILL_GROUP=@SkillGroup" +
                                                " WHERE " + PrimaryKey + " = @PrimaryKeyValue;";

                                    sSaveInMasterString = sSaveInMasterString + "  END";

                                }

                                // Links the master row to campaign Cid and file sFileId. A new
                                // link starts undialed, with zero attempts and the callback time.
                                // An existing link is reset to undialed with its Do_Not_Call,
                                // Call_Connected and Unique_Id cleared, so a reposted lead is
                                // queued again.
                                string sSaveInMPS = sSaveInMasterString + " IF NOT EXISTS(SELECT Customer_Id FROM Campaign_" + Pid + "_Mapping WHERE Customer_Id = @Master_Id AND Campaign_Id = " + Cid + " AND File_Id = " + FunctionClassObj.StringToInt(sFileId) + ")" +
                                               "  INSERT INTO Campaign_" + Pid + "_Mapping (Campaign_Id,Customer_Id,Dialed,No_Of_Attempts,Do_Not_Call,Stop_Calling,File_Id,Call_Again_PhoneNo,Call_Again_Time,Call_Again_Type) " +
                                               " Values(" + Cid + ",@Master_Id,0,0,0,0," + FunctionClassObj.StringToInt(sFileId) + ",@PhoneNo,@CallBackDateTime,'" + sSaveLeadType + "')" +
                                               " ELSE " +
                                               " UPDATE Campaign_" + Pid + "_Mapping SET Dialed = 0,Call_Again_Time = @CallBackDateTime,Do_Not_Call = NULL, Call_Connected = NULL, Unique_Id = NULL WHERE Campaign_Id = " + Cid + " AND Customer_Id = @Master_Id " +
                                               " AND File_Id = " + FunctionClassObj.StringToInt(sFileId) + ";";

                                //Uploading In Database
                                sSaveInMPS = sSaveInMPS + "SELECT @Master_Id";
                                // Values taken from the posted record are sent as parameters. A
                                // null property is sent as DBNull.
                                Dictionary<string, object> masterParameters = new Dictionary<string, object>
                                {
                                    { "@PhoneNo", sPhoneNo },
                                    { "@UserName", objAPIRecords[i].USER_NAME },
                                    { "@Title", objAPIRecords[i].TITLE },
                                    { "@Description", objAPIRecords[i].DESCRIPTION },
                                    { "@LeapAuthId", objAPIRecords[i].LEAP_AUTH_ID },
                                    { "@GlusrUsrId", objAPIRecords[i].GLUSR_USR_ID },
                                    { "@SMobile", objAPIRecords[i].S_Mobile },
                                    { "@SecondaryMobile", objAPIRecords[i].Secondary_Mobile },
                                    { "@LeadType", objAPIRecords[i].LEAD_TYPE },
                                    { "@SkillGroup", objAPIRecords[i].SKILL_GROUP },
                                    { "@PrimaryKeyValue", PrimaryKeyValue },
                                    { "@CallBackDateTime", (object)CallBackDateTime ?? DBNull.Value }
                                };
                                // The batch runs as one call so that @Master_Id carries from the
                                // master step into the mapping step. The trailing SELECT
                                // @Master_Id becomes the scalar result, which is not read here.
                                this.ExecuteScalarWithParameters(KBA_CON, sSaveInMPS, masterParameters);


                            }
                            // A record that failed validation above is reported through the catch
                            // below as Failed, its validation text written ahead of the JSON list.
                            clsResponse objResponse = new clsResponse();
                            objResponse.response = "Success";
                            // Taken from the lookup above, so "update" means a master row with
                            // this LEAP_AUTH_ID already existed.
                            objResponse.responseType = UpdateExistingMasterData ? "update" : "insert";
                            // Single quotes are stripped from the id echoed back.
                            objResponse.LEAP_AUTH_ID = objAPIRecords[i].LEAP_AUTH_ID.Replace("'", "");
                            ObjResponse.Add(objResponse);

                        }
                        catch (Exception ex)
                        {
                            // A failure in one record is caught here, so the loop goes on with the
                            // next record.
                            clsResponse objResponse = new clsResponse();
                            objResponse.response = ex.Message;
                            objResponse.responseType = "Failed";
                            objResponse.LEAP_AUTH_ID = strLEAP_AUTH_ID;
                            ObjResponse.Add(objResponse);

                        }
                    }

                }

                // Also reached after the loop, but it adds an entry only for an empty body.
                if (PostedData == "")
                {
                    clsResponse objResponse = new clsResponse();
                    objResponse.response = "No data Post";
                    objResponse.responseType = "Failed";
                    objResponse.LEAP_AUTH_ID = strLEAP_AUTH_ID;
                    ObjResponse.Add(objResponse);
                }

            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-record try, such as bad JSON, a missing
                // connection string or a failing pendency check. No record after such a failure is
                // processed.
                clsResponse objResponse = new clsResponse();
                objResponse.response = "failed :" + ex.Message;
                objResponse.responseType = "Failed";
                objResponse.LEAP_AUTH_ID = strLEAP_AUTH_ID;
                ObjResponse.Add(objResponse);



            }
            finally
            {
                // Log rows go to the database chosen for the last record, or to ConnectionString
                // when none was chosen. Entries with any null field are not logged.
                if (KBA_CON == "")
                {
                    KBA_CON = System.Configuration.ConfigurationManager.ConnectionStrings["ConnectionString"].ToString();
                }
                for (int i = 0; i < ObjResponse.Count; i++)
                {
                    if (ObjResponse[i].LEAP_AUTH_ID != null && ObjResponse[i].response != null && ObjResponse[i].responseType != null)
                    {
                        ExecuteScalarWithParameters(KBA_CON, "INSERT INTO INDIAMART_LOG(Log_Date,LEAP_AUTH_ID,Response,Response_For)VALUES(GETDATE(),@LeapAuthId,@Response,@ResponseFor)",
                    new Dictionary<string, object>
                    {
                        { "@LeapAuthId", ObjResponse[i].LEAP_AUTH_ID },
                        { "@Response", ObjResponse[i].response.Replace("'", "") },
                        { "@ResponseFor", ObjResponse[i].responseType.Replace("'", "") }
                    });
                    }
                }
                // The whole list is written as one JSON array, after any validation text written
                // earlier.
                Response.Write(JsonConvert.SerializeObject(ObjResponse));
            }

        }
    }

    /// <summary>
    /// Counters for the night-time alternation, loaded from application state at the start of a
    /// night-time request. At other hours they stay 0 and are not read.
    /// </summary>
    private int S1 = 0;
    private int S2 = 0;

    /// <summary>
    /// Shape of one element of the posted JSON array. All members are strings, so the callback time
    /// is passed to SQL as text.
    /// </summary>
    public class APIRecord
    {

        public string USER_NAME { get; set; }
        public string TITLE { get; set; }
        public string DESCRIPTION { get; set; }
        public string LEAP_AUTH_ID { get; set; }
        public string GLUSR_USR_ID { get; set; }
        public string S_Mobile { get; set; }
        public string Primary_Mobile { get; set; }
        public string Secondary_Mobile { get; set; }
        public string LEAD_TYPE { get; set; }
        public string SKILL_GROUP { get; set; }
        public string CallBackDateTime { get; set; }
    }


    /// <summary>
    /// Accepts day/month/year text with "/" or "-" separators and an optional time after the first
    /// space. The three parts go to the DateTime constructor as year = third, month = second, day =
    /// first. An out-of-range part, such as month 13 or day 31 with month 4, makes it throw, and
    /// the method returns false. Text without exactly three parts is rejected before that.
    /// </summary>
    public bool IsDate(string sDate)
    {
        if (sDate.Contains("-"))
        {
            sDate = sDate.Replace("-", "/");
        }
        if (sDate.Trim() == "")
        {
            return false;
        }
        if (sDate.IndexOf(' ') > 0)
        {
            sDate = sDate.Substring(0, sDate.IndexOf(' '));
        }
        string[] strDate = sDate.Split('/');

        if (strDate.GetLength(0) != 3)
        {
            return false;
        }

        bool bFlag = true;
        try
        {
            DateTime dt = new DateTime(FunctionClassObj.StringToInt(strDate[2]), FunctionClassObj.StringToInt(strDate[1]), FunctionClassObj.StringToInt(strDate[0]));
        }
        catch
        {
            bFlag = false;
        }

        return bFlag;

    }

    /// <summary>
    /// Shared by GetData, ExecuteScalarString, ExecuteScalar and ExecuteCommand (GetData uses only
    /// con). Each call replaces con with a new connection and closes it in its finally block.
    /// </summary>
    private SqlCommand command;
    public SqlConnection con;
    /// <summary>
    /// This is a function used to get data 
    /// </summary>
    /// <param name="sqlString">sql string to be executed.</param>
    /// <returns>a data tabled filled with values</returns>
    public DataTable GetData(string ConnectionString, string sqlString)
    {
        // Opens a new connection into the con field; the finally below closes it whether or not
        // the fill succeeded. Errors are rethrown with the SQL text appended.
        this.OpenConnection(ConnectionString);

        SqlDataAdapter adapter = new SqlDataAdapter(sqlString, con);
        DataTable resultTable = new DataTable();
        try
        {
            adapter.Fill(resultTable);
        }
        catch (SqlException sqlExp)
        {
            throw new Exception("Database Error: " + sqlExp.Number + sqlExp.Message + " SQL STATEMENT :" + sqlString, sqlExp);
        }
        catch (Exception exp)
        {
            throw new Exception("Application Error: " + exp.Message + " SQL STATEMENT :" + sqlString, exp);
        }
        finally
        {
            adapter.Dispose();
            this.CloseConnection();
        }

        return resultTable;
    }

    /// <summary>
    /// function to open the connection.
    /// </summary>
    public void OpenConnection(string ConnectionString)
    {
        try
        {
            // Each call stores a new connection in con, and CloseConnection later closes whichever
            // one is stored there.
            this.con = new SqlConnection(ConnectionString);
            this.con.Open();
        }
        catch (SqlException sqlExp)
        {
            throw new Exception("Database Error: " + sqlExp.Message, sqlExp);
        }
        catch (Exception exp)
        {
            throw new Exception("Application Error: " + exp.Message, exp);
        }
    }

    /// <summary>
    /// function to close the connection.
    /// </summary>
    public void CloseConnection()
    {
        // A connection that is already closed is left as is, so a second call does nothing.
        if (this.con != null && this.con.State != ConnectionState.Closed)
        {
            this.con.Close();
            this.con.Dispose();
        }
    }

    public string ExecuteScalarString(string ConnectionString, string sqlString)
    {
        bool flag = false;
        string retval = null;

        // Deadlock retry: SQL Server error 1205 marks this statement as the deadlock victim, so
        // the method waits a random 1000 to 4999 ms and runs the whole statement again. The random
        // wait spreads competing retries apart. Any other error stops the loop with a wrapped
        // exception.
        Random randomproc = new Random();
        while (!(flag))
        {
            try
            {
                this.OpenConnection(ConnectionString);
                command = new SqlCommand(sqlString, con);
                // A timeout of 0 removes the command time limit, so a long statement runs until it
                // completes.
                command.CommandTimeout = 0;
                // Convert.ToString gives an empty string for a null or DBNull result.
                retval = Convert.ToString(command.ExecuteScalar());
                flag = true;
            }
            catch (SqlException err)
            {
                if (err.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randomproc.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error: " + err.Message + " IN " + sqlString, err);
                }
            }
            catch (Exception err)
            {
                throw new Exception("Application Error: " + err.Message + " IN " + sqlString, err);
            }
            finally
            {
                // command is a shared field, so this disposes the command created by the current
                // attempt.
                if (command != null) command.Dispose();
                this.CloseConnection();
            }
        }
        return retval;
    }

    /// <summary>
    /// Unlike the other helpers, this method creates its own connection and command on each attempt
    /// and disposes them with using, so it does not touch the shared fields. Parameters are added
    /// by name, null becomes DBNull, and on deadlock 1205 it retries after a random 1 to 5 second
    /// pause; other errors are wrapped with the SQL text.
    /// </summary>
    private object ExecuteScalarWithParameters(string ConnectionString, string sqlString, Dictionary<string, object> parameters)
    {
        Random randomproc = new Random();
        while (true)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                using (SqlCommand cmd = new SqlCommand(sqlString, connection))
                {
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    }
                    connection.Open();
                    // Returns the first column of the first row, or null when the batch returns no
                    // rows.
                    return cmd.ExecuteScalar();
                }
            }
            catch (SqlException err)
            {
                if (err.Number != 1205)
                {
                    throw new Exception("Database Error: " + err.Message + " " + sqlString, err);
                }
                System.Threading.Thread.Sleep(randomproc.Next(1000, 5000));
            }
            catch (Exception err)
            {
                throw new Exception("Application Error: " + err.Message + " " + sqlString, err);
            }
        }
    }

    public int ExecuteScalar(string ConnectionString, string sqlString)
    {
        bool flag = false;
        int retval = -1;
        Random randomproc = new Random();
        while (!(flag))
        {
            try
            {
                this.OpenConnection(ConnectionString);
                command = new SqlCommand(sqlString, con);
                // A null result converts to 0; a non-numeric result throws and is reported as an
                // Application Error.
                retval = Convert.ToInt32(command.ExecuteScalar());
                flag = true;
            }
            catch (SqlException err)
            {
                if (err.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randomproc.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error: " + err.Message + " " + sqlString, err);
                }
            }
            catch (Exception err)
            {
                throw new Exception("Application Error: " + err.Message + " " + sqlString, err);
            }
            finally
            {
                if (command != null) command.Dispose();
                this.CloseConnection();
            }
        }
        return retval;
    }

    /// <summary>
    /// This is a function used to execute queries.
    /// </summary>
    /// <param name="ConnectionString"></param>
    /// <param name="sqlString">the query string to be executed</param>
    /// <returns>returns a value indicating the no of records affected.</returns>
    public int ExecuteCommand(string ConnectionString, string sqlString)
    {
        // Unless the text mentions Save_Script, every quoted '--Select--' literal becomes SQL
        // NULL.
        if (sqlString.Contains("Save_Script") == false)
        {
            sqlString = sqlString.Replace("'--Select--'", "NULL");
        }

        bool flag = false;
        int retval = -1;
        Random randomproc = new Random();
        while (!(flag))
        {
            try
            {
                this.OpenConnection(ConnectionString);
                command = new SqlCommand(sqlString, con);
                // Returns the row count from ExecuteNonQuery, under the same deadlock retry as the
                // other helpers.
                retval = command.ExecuteNonQuery();
                flag = true;
            }
            catch (SqlException err)
            {
                if (err.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randomproc.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error : " + err.Message + " in " + sqlString, err);
                }
            }
            catch (Exception err)
            {
                throw new Exception("Application Error : " + err.Message + " in " + sqlString, err);
            }
            finally
            {
                if (command != null) command.Dispose();
                this.CloseConnection();
            }
        }
        return retval;
    }
    /// <summary>
    /// One entry of the JSON response: response holds "Success" or the error text, responseType is
    /// "insert", "update" or "Failed", and LEAP_AUTH_ID names the record.
    /// </summary>
    public class clsResponse
    {
        public string response { get; set; }
        public string responseType { get; set; }
        public string LEAP_AUTH_ID { get; set; }
    }

}
