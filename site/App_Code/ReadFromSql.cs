/*
 * A SignalR hub pushes agent state, break timers, admin notifications and callback offers from the
 * database to browser connections. Clients first call sendNotifications so their connection id is
 * stored against their extension row. A static one-second timer then re-reads every logged-in
 * agent, uses that stored id to target each live connection, clears the notifications it delivered
 * and, when enabled, logs out agents whose Last_Time is stale. SendNot offers a query-notification
 * path for the same push, and ConnectToSocket keeps a TCP listener to a configured host that
 * writes what it receives to a daily log file.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Transports;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;

[HubName("notificationHub")]
public class ReadFromSql : Hub
{
    public static Task BackgroundTask;

    System.Timers.Timer _timer;
    /// <summary>
    /// Used only by the instance hub method; the static timer handler cannot reach instance fields,
    /// so it builds its own FunctionClass.
    /// </summary>
    private FunctionClass FunctionClassObj = new FunctionClass();

    #region SignalR
    /// <summary>
    /// Clients call this method to bind their connection to an extension.
    /// </summary>
    [HubMethodName("sendNotifications")]
    public void SendNotifications(string UserId)
    {
        // The id stored here is what ATimer_Elapsed later reads from Connection_Id to address this
        // client, so a reconnecting client must call again to keep receiving. With a null UserId,
        // EscapeSql returns null, the concatenation yields an empty literal and the WHERE matches
        // Extention_No=''.
        string ConnectionId = Context.ConnectionId;
        FunctionClassObj.ExecuteCommand("Update Admin_Extention_Master SET Connection_Id='" + EscapeSql(ConnectionId) + "' WHERE Extention_No='" + EscapeSql(UserId) + "'");
    }
    #endregion

    /// <summary>
    /// Runs once, on the first use of the type, so exactly one polling timer exists per app domain
    /// however many hub instances are made.
    /// </summary>
    static ReadFromSql()
    {
        // The interval is in milliseconds, so a tick is due one second after the timer is enabled
        // or restarted.
        var timer = new System.Timers.Timer(1000);

        // Hook up the Elapsed event for the timer. 
        timer.Elapsed += ATimer_Elapsed;
        timer.Interval = 1000;
        // One tick at a time: ATimer_Elapsed starts the timer again when it is done.
        timer.AutoReset = false;
        timer.Enabled = true;
    }

    /// <summary>
    /// Doubles apostrophes so a value can be placed inside a quoted SQL literal.
    /// </summary>
    private static string EscapeSql(string value)
    {
        // Example: O'Brien becomes O''Brien, which SQL Server reads back as O'Brien inside quotes;
        // null passes through unchanged.
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Timer elapsed event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private static void ATimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // StateTime formats the seconds since State_time as hh:mi:ss, e.g. 125 s gives
            // 00:02:05; style 114 is trimmed to eight characters and wraps past 24 hours.
            // BREAKTime is the break allowance minus elapsed time: Break_Time 5 and 400 s elapsed
            // gives 300-400=-100, shown as -00:01:40. Call_back_Interval_Time falls back to 60
            // when not positive, and NOCAllBAckONManual is No_Callback_On_Manual only while
            // Manual_On is 1.
            FunctionClass FunctionClassObj = new FunctionClass();
            DataTable dt = FunctionClassObj.GetData("select notification_Sender,Admin_notification,Agent_Name,Extention_No,Process.PID,State,CRM_State,Connection_Id,State_time,Caller_Id,API_No,'<b>State :</b>' + CRM_State + '   <b>Time :</b>' + CONVERT(varchar(8), DATEADD(SS, DATEDIFF(SS, State_time, GETDATE()), 0), 114)  StateTime ,CASE WHEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) < 0 \r\n                                            THEN '-' + CONVERT(varchar(8), DATEADD(SS, (CASE WHEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) < 0 THEN(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) * -1\r\n                                             ELSE(Break_Time * 60 - DateDiff(ss, State_Time, Getdate())) END), 0), 114)\r\n                                            ELSE\r\n                                            CONVERT(varchar(8), DATEADD(SS, (Break_Time * 60 - DateDiff(ss, State_Time, Getdate())), 0), 114) END BREAKTime,Break_Time, \r\n                                            CASE WHEN Manual_On=1 THEN No_Callback_On_Manual ELSE Manual_On END NOCAllBAckONManual,Stop_Call_Back,\r\n                                            CASE WHEN Call_back_Interval_Time>0 THEN Call_back_Interval_Time ELSE 60 END Call_back_Interval_Time,\r\n                                            DATEDIFF(ss, State_Time, GETDATE()) STime,ISNULL(Allow_Callback_Reshedule,0) Allow_Callback_Reshedule\r\n                                            ,DATEDIFF(ss, Last_Time, GETDATE()) LastTime,Admin_Extention_Master.Campaign_Id\r\n                                            from Admin_Extention_Master \r\n                                            JOIN Campaign_Master ON Campaign_Master.Campaign_Id=Admin_Extention_Master.Campaign_Id\r\n                                             JOIN Process ON Process.pid = Campaign_Master.Process_Id\r\n                                            LEFT JOIN Agent_Break_Master ON Admin_Extention_Master.Break_Id = Agent_Break_Master.Break_Id\r\n                                            where Agent_Name is not null");
            if (dt.Rows.Count > 0)
            {
                var context = GlobalHost.ConnectionManager.GetHubContext<ReadFromSql>();
                // Collects one OR-joined condition per delivered notification so a single UPDATE
                // after the loop clears them all.
                string ExtentionData = "";
                for (int i = 0; dt.Rows.Count > i; i++)
                {
                    if (dt.Rows[i]["Connection_Id"].ToString() != "")
                    {
                        // The heartbeat lists the transports this server currently holds, which
                        // tells whether the stored Connection_Id is still open here.
                        var transportHeartbeat = GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>();

                        var connections = transportHeartbeat.GetConnections();
                        var connection = connections.FirstOrDefault(c => c.ConnectionId == dt.Rows[i]["Connection_Id"].ToString());
                        try
                        {
                            // When no transport matches, connection is null; the exception is
                            // swallowed by the empty catch below, so that row gets no messages and
                            // its notification stays uncleared for a later tick.
                            if (connection.IsAlive)
                            {
                                // Sends the server clock, the break countdown, the state timer and
                                // any pending admin notification with its sender on every tick,
                                // whatever the agent's state.
                                context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).receiveTime(DateTime.Now.ToString("dd MMMM , yyyy hh : mm : ss tt"), dt.Rows[i]["BREAKTime"].ToString(), dt.Rows[i]["StateTime"].ToString(), dt.Rows[i]["Admin_notification"].ToString(), dt.Rows[i]["notification_Sender"].ToString());
                                if (dt.Rows[i]["Admin_notification"].ToString() != "")
                                {
                                    // Only the notification sent here is cleared, not one written since.
                                    if (ExtentionData == "")
                                    {
                                        ExtentionData += "(Extention_No='" + EscapeSql(dt.Rows[i]["Extention_No"].ToString()) + "' AND Admin_notification='" + EscapeSql(dt.Rows[i]["Admin_notification"].ToString()) + "')";
                                    }
                                    else
                                    {
                                        ExtentionData += " OR (Extention_No='" + EscapeSql(dt.Rows[i]["Extention_No"].ToString()) + "' AND Admin_notification='" + EscapeSql(dt.Rows[i]["Admin_notification"].ToString()) + "')";
                                    }
                                }
                                // Agents on break get only the timer push above; the state and
                                // callback logic below applies to the others.
                                if (dt.Rows[i]["CRM_State"].ToString() != "Break")
                                {
                                    // A row with an API_No or Caller_Id gets its plain State, so
                                    // no callback is offered during a call.
                                    if (dt.Rows[i]["API_NO"].ToString() != "" || dt.Rows[i]["Caller_Id"].ToString() != "")
                                    {
                                        context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString(), "");
                                    }
                                    else
                                    {
                                        // A callback is looked for only when the agent is Idle and
                                        // both the manual-mode block and Stop_Call_Back are false.
                                        // Convert.ToBoolean parses text such as True or False;
                                        // text it cannot parse throws into the per-row catch.
                                        if (dt.Rows[i]["CRM_State"].ToString() == "Idle" && Convert.ToBoolean(dt.Rows[i]["NOCAllBAckONManual"].ToString()) == false && Convert.ToBoolean(dt.Rows[i]["Stop_Call_Back"].ToString()) == false)
                                        {
                                            // Example: with the default interval of 60 and sTime
                                            // 75 (seconds in the current state) the lookup runs;
                                            // at sTime 45 the agent just gets its State.
                                            if (FunctionClassObj.StringToInt(dt.Rows[i]["Call_back_Interval_Time"].ToString()) < FunctionClassObj.StringToInt(dt.Rows[i]["sTime"].ToString()))
                                            {
                                                // Joins the extension's ACD campaigns behind a
                                                // leading 0: campaigns 3 and 7 give "0,3,7", and no
                                                // rows give "0".
                                                string lstCampaignId = (from row in FunctionClassObj.GetData("SELECT Campaign_Id FROM Extention_ACD WHERE Extention_No='" + EscapeSql(dt.Rows[i]["Extention_No"].ToString()) + "'").AsEnumerable()
                                                              select row["Campaign_Id"].ToString()).Aggregate("0", (s1, s2) => s1 + "," + s2);
                                                DataTable dtCallBack = FunctionClassObj.GetData("getCallBack @ProcessId = '" + EscapeSql(dt.Rows[i]["PId"].ToString()) + "',@CampaignId = '" + EscapeSql(lstCampaignId) + "',@AgentName = '" + EscapeSql(dt.Rows[i]["Agent_Name"].ToString()) + "'");
                                                if (dtCallBack.Rows.Count > 0)
                                                {
                                                    // With rescheduling allowed the client is told only
                                                    // that a callback exists; otherwise the first row
                                                    // returned by getCallBack is sent as JSON.
                                                    if (FunctionClassObj.StringToBoolean(dt.Rows[i]["Allow_Callback_Reshedule"].ToString()))
                                                    {
                                                        context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification("CallBack", "");
                                                    }
                                                    else {
                                                        var obj = new {
                                                            CB_PhoneNo = dtCallBack.Rows[0]["Phone_No"].ToString(),
                                                            CB_SR = dtCallBack.Rows[0]["SrNo"].ToString(),
                                                            CB_Call_Again_Type = dtCallBack.Rows[0]["Call_Again_Type"].ToString(),
                                                            CB_Call_Again_TimeArea = dtCallBack.Rows[0]["Call_Again_PhoneNo"].ToString(),
                                                            CB_MasterId = dtCallBack.Rows[0]["master_id"].ToString()
                                                        };
                                                        context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification("CallBack", Newtonsoft.Json.JsonConvert.SerializeObject(obj));
                                                    }
                                                }
                                                else
                                                {
                                                    context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString(), "");
                                                }
                                            }
                                            else
                                            {
                                                context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString(), "");
                                            }
                                        }
                                        else
                                        {
                                            context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).RecieveNotification(dt.Rows[i]["State"].ToString(), "");
                                        }
                                    }
                                   
                                }
                        }
                        }
                        catch
                        {

                        }
                    }

                    // Read inside the loop, so the setting is checked for every row; any case of
                    // "true" enables it and a missing key counts as off.
                    if ((System.Configuration.ConfigurationManager.AppSettings["IsAgentAutoLogOut"] ?? "").ToLower() == "true")
                    {

                        // LastTime is the seconds since Last_Time; this runs for every logged-in
                        // agent row, including those with no Connection_Id.
                        if (FunctionClassObj.StringToInt(dt.Rows[i]["LastTime"].ToString()) > 180)
                        {
                            //Change State on CRM and IVR
                            FunctionClassObj.ExecuteCommand("UpdateCRMState 'AdminLogout','" + EscapeSql(dt.Rows[i]["Extention_No"].ToString()) + "','','','" + EscapeSql(dt.Rows[i]["Agent_Name"].ToString()) + "','" + FunctionClassObj.StringToInt(dt.Rows[i]["PID"].ToString()) + "','" + FunctionClassObj.StringToInt(dt.Rows[i]["Campaign_Id"].ToString()) + "','',0 ; INSERT INTO User_Log(User_Id,Log_Date,Log_Desc) values(0,GetDate(),'Auto LogOut AgentName:" + EscapeSql(dt.Rows[i]["Agent_Name"].ToString()) + "')");
                        }
                    }
                }
                // Skipped when nothing was delivered, since an empty condition would leave a bare
                // WHERE.
                if (ExtentionData != "")
                {
                    // Example clause: (Extention_No='101' AND Admin_notification='x') OR
                    // (Extention_No='102' AND Admin_notification='y').
                    FunctionClassObj.ExecuteCommand("UPDATE ADMIN_EXTENTION_MASTER SET Admin_notification=NULL,notification_Sender=null WHERE " + ExtentionData);
                }
            }
        }
        catch
        {

        }
        finally
        {
            ((System.Timers.Timer)sender).Start();
        }
    }

    /// <summary>
    /// Joins the first column of every row with commas, skipping empty values and the text NULL in
    /// any case; rows a, null, b give "a,b", and no usable rows give "".
    /// </summary>
    public static string DatatableToString(DataTable dt)
    {
        string ReturnValue = "";
        for (int i = 0; dt.Rows.Count > i; i++)
        {
            if (dt.Rows[i][0].ToString() != "" && dt.Rows[i][0].ToString().ToUpper() != "NULL")
            {
                if (ReturnValue =="")
                { 
                    ReturnValue = dt.Rows[i][0].ToString();
                }
                else
                {
                    ReturnValue += "," + dt.Rows[i][0].ToString();
                }
            }
        }

        return ReturnValue;
    }

    /// <summary>
    /// Both lifecycle overrides defer to the base hub; disconnecting does not clear Connection_Id,
    /// which the timer handler checks against live transports instead.
    /// </summary>
    public override Task OnDisconnected(bool stopCalled)
    {
        return base.OnDisconnected(stopCalled);
    }

    public override Task OnConnected()
    {
        return base.OnConnected();
    }

    /// <summary>
    /// Register For Notify
    /// </summary>
    public void SendNot()
    {
        // The connection string named ConnectionString is read on every call; the using blocks
        // dispose the command and connection even when the query throws.
        using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
        {
            string query = "select Connection_Id,CRM_State,State_Time,Last_Time FROM [dbo].ADMIN_EXTENTION_MASTER where Agent_Name is not null";
            con.Open();
            using (SqlCommand cmd = new SqlCommand(query, con))
            {
                try
                {
                    cmd.Notification = null;
                    DataTable dt = new DataTable();
                    // The dependency is bound to the command before it executes, so the
                    // notification covers exactly the rows this query reads.
                    SqlDependency dependency = new SqlDependency(cmd);
                    // A dependency fires at most once, so Dependency_OnChange calls SendNot again,
                    // which registers a fresh dependency for the next change.
                    dependency.OnChange += Dependency_OnChange;
                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    SqlDataReader Reader = cmd.ExecuteReader();
                    dt.Load(Reader);
                    if (dt.Rows.Count > 0)
                    {
                        var context = GlobalHost.ConnectionManager.GetHubContext<ReadFromSql>();
                        for (int i = 0; dt.Rows.Count > i; i++)
                        {
                            if (dt.Rows[i]["Connection_Id"].ToString() != "")
                            {
                                // This push carries only the clock and Last_Time, unlike the
                                // five-argument receiveTime sent by the timer.
                                context.Clients.Client(dt.Rows[i]["Connection_Id"].ToString()).receiveTime(DateTime.Now.ToString("dd MMMM , yyyy hh : mm : ss tt"), dt.Rows[i]["Last_Time"].ToString());
                            }
                        }
                    }
                    con.Close();
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// Dependency On Change Event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Dependency_OnChange(object sender, SqlNotificationEventArgs e)
    {
        // Other notification types, such as subscription errors, are ignored and no new dependency
        // is registered.
        if (e.Type == SqlNotificationType.Change)
        {
            SendNot();
        }
    }

    /// <summary>
    /// Call Task
    /// </summary>
    public async static void CallTask()
    {
        // Being async void, the caller cannot await it or observe an exception; the awaited task
        // runs until the process ends.
        await ConnectToSocket();
    }

    public static Task ConnectToSocket()
    {
        // Runs on a thread-pool thread because Receive blocks until data arrives.
        return Task.Run(() =>
        {
            while (true)
            {
                // Each pass of the outer loop uses a new socket, since a disposed one cannot
                // reconnect.
                Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                byte[] bytes = new byte[1024];
                Int32 bytesRec;
                try
                {
                    sender.Connect(IPAddress.Parse(ConfigurationManager.AppSettings["AsteriskHost"]), 5039);

                    if (sender.Connected)
                    {
                        File.AppendAllText("D:\\asterisk" + DateTime.Now.ToString("ddMMyyyy") + ".txt", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + " connect" + Environment.NewLine);
                        while (true)
                        {
                            if(!sender.Connected)
                            {
                                sender.Connect(IPAddress.Parse(ConfigurationManager.AppSettings["AsteriskHost"]), 5039);
                            }
                            // Receive fills at most 1024 bytes, so a longer message arrives across
                            // several iterations and is logged in pieces.
                            bytesRec = sender.Receive(bytes);
                            String responseMsg = Encoding.ASCII.GetString(bytes, 0, bytesRec);
                            // A zero-byte read, which is what Receive returns once the peer has
                            // closed, decodes to an empty string and leads to the PING branch
                            // below.
                            if (responseMsg.Trim() != "")
                            {
                                File.AppendAllText("D:\\asterisk" + DateTime.Now.ToString("ddMMyyyy") + ".txt", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + " " + responseMsg);
                            }
                            else
                            {
                                byte[] sentbytes = Encoding.ASCII.GetBytes("PING\r\n");
                                if (!sender.Connected)
                                {
                                    sender.Connect(IPAddress.Parse(ConfigurationManager.AppSettings["AsteriskHost"]), 5039);
                                }
                                // Sending on a closed connection throws, which reaches the catch
                                // below and restarts the outer loop with a new socket.
                                sender.Send(sentbytes);
                                File.AppendAllText("D:\\asterisk" + DateTime.Now.ToString("ddMMyyyy") + ".txt", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + " SEND PING " + Environment.NewLine);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, whether connecting, receiving or sending, is logged with its
                    // message before the loop retries immediately, with no delay between attempts.
                    File.AppendAllText("D:\\asterisk" + DateTime.Now.ToString("ddMMyyyy") + ".txt", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + " " + ex.Message + Environment.NewLine);
                    sender.Dispose();
                    continue;
                }

                // Reached only when Connect returns without Connected being true; that ends the
                // outer loop and completes the task.
                break;
            }
        }
        );
    }
}
