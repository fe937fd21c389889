/*
 * Drives the report page methods, the dashboard page and its procedures, the lead import endpoint
 * and the SMS endpoint through Browser, then checks the results in the database with Db.
 * PageMethod posts JSON and unwraps the "d" envelope, whose value is itself JSON text. The report
 * calls need the session cookie that the admin login leaves in the same Browser. Count sums a
 * query over two catalogs, so a lead counts wherever the import stored it.
 */
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Jobs 11–14: QA reports and dashboard, the lead import API and the SMS API.</summary>
public class ApiTests
{
    /// <summary>
    /// Serializes args as the JSON body, posts it to report.aspx/name and returns the inner object;
    /// a reply without a string "d" makes the cast or the parse throw.
    /// </summary>
    static async Task<JObject> PageMethod(Browser b, string name, object args)
    {
        var answer = await b.Send(HttpMethod.Post, "report.aspx/" + name, Newtonsoft.Json.JsonConvert.SerializeObject(args), "application/json");
        // The outer object is the page method envelope, and its "d" value is a JSON string, so it
        // is parsed a second time to reach message and data.
        return JObject.Parse((string)JObject.Parse(answer)["d"]);
    }

    [Fact]
    public async Task ReportListsAndFetchesAfterAdminLogin()
    {
        var b = new Browser();
        await b.Get("Login.aspx");
        await b.Click("imgBtnLoginAdmin", ("AdminUserName", "admin"), ("AdminPassword", "admin123"));
        // An empty anonymous object sends "{}"; the test takes message "101" as success, and data
        // holds four tables: auditors, team leads, agents and processes.
        var lists = await PageMethod(b, "BindDropdown", new { });
        Assert.Equal("101", (string)lists["message"]);
        Assert.Contains("auditor1", lists["data"]["Table"].Select(r => (string)r["Auditor_Name"]));
        Assert.Contains("tl1", lists["data"]["Table1"].Select(r => (string)r["TLName"]));
        Assert.Contains("agent1", lists["data"]["Table2"].Select(r => (string)r["Agent_Name"]));
        Assert.Contains("Sales", lists["data"]["Table3"].Select(r => (string)r["process_name"]));

        // Both dates are sent as yyyy-MM-dd strings, and the window runs from seven days ago up to
        // today.
        string today = DateTime.Now.ToString("yyyy-MM-dd"), weekAgo = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
        // Empty tlid and qaid leave those filters open, so only agent, dates and process narrow
        // the AgentWise report; the seeded data must give exactly one row with two audits.
        var report = await PageMethod(b, "FetchReport", new { tlid = "", agentid = "agent1", qaid = "", from = weekAgo, to = today, reporttype = "AgentWise", Process_id = "1" });
        Assert.Equal("101", (string)report["message"]);
        var row = Assert.Single(report["data"]["Table"]);
        Assert.Equal("agent1", (string)row["Agent_Name"]);
        Assert.Equal(2, (int)row["Audits"]);

        // A new Browser carries no session cookie, so this call runs without the login above, and
        // the test expects the reply message to name a NullReferenceException instead of data.
        var anonymous = await PageMethod(new Browser(), "FetchReport", new { tlid = "", agentid = "", qaid = "", from = "", to = "", reporttype = "TLWise", Process_id = "" });
        Assert.Contains("NullReferenceException", (string)anonymous["message"]);
    }

    [Fact]
    public async Task DashboardIsEmptyWithoutAgentAndProceduresScoreTheAgent()
    {
        var b = new Browser();
        var html = await b.Get("dashboard.aspx");
        Assert.Contains("btnRefresh", html);
        Assert.DoesNotContain("<table", html);
        Assert.Contains("id=\"btnRefresh\"", await b.Post(("btnRefresh", "Refresh")));
        // The procedures are called directly with @p0 bound to the agent name; the all-time count
        // must be exactly 3, while the monthly count only has to fall between 1 and 2.
        Assert.Equal(3, Convert.ToInt32(Db.Table("EXEC GET_QA_DASHBOARD @p0", "agent1").Rows[0]["Audits"]));
        Assert.InRange(Convert.ToInt32(Db.Table("EXEC get_QA_Dashboard_Month @p0", "agent1").Rows[0]["Audits"]), 1, 2);
        // The first argument is a literal inside the SQL text; only the agent name is bound as a
        // parameter.
        var dial = Db.Table("EXEC QA_AgentDashboard '1', @p0", "agent1");
        Assert.Contains("9876500101", dial.AsEnumerable().Select(r => r["Phone_No"].ToString()));
        Assert.Contains("101", dial.AsEnumerable().Select(r => r["SrNo"].ToString()));
    }

    /// <summary>
    /// Runs the same scalar query in catalog crm and in crm1 and adds the results; counts of 1 and
    /// 0 give 1, so an assertion holds whichever catalog received the row.
    /// </summary>
    static int Count(string sql, params object[] values) =>
        new[] { "crm", "crm1" }.Sum(catalog => Convert.ToInt32(Db.ScalarIn(catalog, sql, values)));

    /// <summary>
    /// Builds one import record with the fields the endpoint reads; only id, phone and skill group
    /// vary, and a null skill is serialized as JSON null.
    /// </summary>
    static object Lead(string id, string phone, string skill) => new
    {
        LEAP_AUTH_ID = id, Primary_Mobile = phone, SKILL_GROUP = skill, USER_NAME = "Asha", TITLE = "Tiles", DESCRIPTION = "Wants a quote",
        GLUSR_USR_ID = "77", S_Mobile = "", Secondary_Mobile = "", LEAD_TYPE = "Buy", CallBackDateTime = ""
    };

    [Fact]
    public async Task LeadImportWritesMasterMappingFileAndLog()
    {
        var b = new Browser();
        // A fresh eight-hex-digit id per run keeps the inserted lead distinct, while LA-1001 is
        // already seeded, so the batch covers one insert and one update.
        string id = "T-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The 12-digit phone with the 91 prefix is expected to be stored as its last ten digits,
        // which the Phone_No query below checks.
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new[] { Lead(id, "919812345678", "1"), Lead("LA-1001", "9876500201", "0") });
        var answer = JArray.Parse(await b.Send(HttpMethod.Post, "insertrecord.aspx", body, "application/json"));
        // Each reply item is joined as response|responseType|LEAP_AUTH_ID, and the items must come
        // back in request order.
        Assert.Equal(new[] { "Success|insert|" + id, "Success|update|LA-1001" }, answer.Select(r => r["response"] + "|" + r["responseType"] + "|" + r["LEAP_AUTH_ID"]));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Process_1_Master WHERE LEAP_AUTH_ID = @p0 AND Phone_No = '9812345678' AND USER_NAME = 'Asha'", id));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Process_1_Master WHERE LEAP_AUTH_ID = 'LA-1001' AND TITLE = 'Tiles'"));
        // master_id links the mapping row to its master row; the new lead is expected in campaign
        // 4 with Dialed still 0.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Campaign_1_Mapping JOIN Process_1_Master ON master_id = Customer_Id WHERE LEAP_AUTH_ID = @p0 AND Campaign_Id = 4 AND Dialed = 0", id));
        // The file name is today's date with the day before the month, plus ".ei"; the check is at
        // least one, so repeated runs on the same day still pass.
        Assert.True(Count("SELECT COUNT(*) FROM File_1_Master WHERE File_Name = @p0", DateTime.Now.ToString("yyyyddMM") + ".ei") >= 1);
        Assert.Equal(1, Count("SELECT COUNT(*) FROM INDIAMART_LOG WHERE LEAP_AUTH_ID = @p0 AND Response = 'Success' AND Response_For = 'insert'", id));

        // After a record that fails validation: a lead with no title and a callback, then one without a callback.
        var withCallback = JObject.FromObject(Lead(id + "-3", "9876500301", "0"));
        withCallback.Remove("TITLE");
        withCallback["CallBackDateTime"] = "2026-12-20 10:00";
        // The batch opens with a phone containing letters and ends with a null skill group; the
        // two middle leads are valid, one without a title but with a callback time, one without a
        // callback.
        var bad = await b.Send(HttpMethod.Post, "insertrecord.aspx", Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { Lead("X-1", "12ab", "0"), withCallback, Lead(id + "-4", "9876500302", "0"), Lead("X-2", "9876500300", null) }), "application/json");
        // When a record fails, the body is the text "Invalid Phone No." followed directly by the
        // JSON array, so the prefix is cut off before parsing.
        Assert.StartsWith("Invalid Phone No.[", bad);
        var entries = JArray.Parse(bad.Substring("Invalid Phone No.".Length));
        // The reply still holds one entry per record in order: the bad phone fails, the middle two
        // insert, and the null skill fails with a null-reference message.
        Assert.Equal(new[] { "Failed", "insert", "insert", "Failed" }, entries.Select(e => (string)e["responseType"]));
        Assert.Equal("Invalid Phone No.", (string)entries[0]["response"]);
        Assert.Contains("Object reference", (string)entries[3]["response"]);
        // Joins mapping, master and file tables so each lead is checked against today's file; @p0
        // is the lead id and @p1 the file name.
        string mapping = "SELECT COUNT(*) FROM Campaign_1_Mapping JOIN Process_1_Master ON master_id = Customer_Id JOIN File_1_Master ON File_1_Master.File_Id = Campaign_1_Mapping.File_Id WHERE LEAP_AUTH_ID = @p0 AND File_Name = @p1";
        // The callback lead must carry a Call_Again_Time and a null title; the lead after it must
        // have no callback time.
        Assert.Equal(1, Count(mapping + " AND Call_Again_Time IS NOT NULL AND TITLE IS NULL", id + "-3", DateTime.Now.ToString("yyyyddMM") + ".ei"));
        Assert.Equal(1, Count(mapping + " AND Call_Again_Time IS NULL", id + "-4", DateTime.Now.ToString("yyyyddMM") + ".ei"));

        // An empty body still yields a JSON array, with one entry whose response is "No data
        // Post".
        var empty = JArray.Parse(await b.Send(HttpMethod.Post, "insertrecord.aspx", "", "application/json"));
        Assert.Equal("No data Post", (string)Assert.Single(empty)["response"]);
    }

    [Fact]
    public async Task SmsApiPostsXmlAndLogsTheGatewayAnswer()
    {
        var b = new Browser();
        // A random seven-digit run number gives ten-digit phones of 98, the run and one final
        // digit, unique per run, so each log count starts at zero.
        string run = Random.Shared.Next(1000000, 9999999).ToString();
        // Three messages share date and time and differ only in SMS text; each must answer SUCCESS
        // and leave its own log row.
        var generic = await b.Get("Evladex_phoneonsmsapi.aspx?PhoneNo=98" + run + "1&SMS=Hello&CDate=15/12/2026&CTime=10:00");
        Assert.Equal("SUCCESS", generic);
        Assert.Equal("SUCCESS", await b.Get("Evladex_phoneonsmsapi.aspx?PhoneNo=98" + run + "2&SMS=11&CDate=15/12/2026&CTime=10:00"));
        Assert.Equal("SUCCESS", await b.Get("Evladex_phoneonsmsapi.aspx?PhoneNo=98" + run + "3&SMS=5&CDate=15/12/2026&CTime=10:00"));
        // Each phone needs exactly one log row whose stored gateway response contains that phone
        // inside PhoneNo tags.
        foreach (var phone in new[] { "98" + run + "1", "98" + run + "2", "98" + run + "3" })
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM PhoneOn_SMS_Log WHERE Phone_No = @p0 AND Response LIKE '%<PhoneNo>' + @p0 + '</PhoneNo>%'", phone)));

        // Without CTime the page answers with an empty body.
        Assert.Equal("", await b.Get("Evladex_phoneonsmsapi.aspx?PhoneNo=98" + run + "4&SMS=Hello&CDate=15/12/2026"));
        Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM PhoneOn_SMS_Log WHERE Phone_No = '9800000004'")));
    }
}
