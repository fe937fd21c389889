/*
 * Connects SignalR clients over long polling to the notification hub and checks what the server
 * pushes as rows of the extension table change, then checks the PBX event log written from an
 * input file in the run folder. Agent records every receiveTime and RecieveNotification call in a
 * blocking queue, and WaitFor drains it until a call matches, discarding the rest. A test must
 * bind an extension with sendNotifications before it waits for pushes about that extension.
 */
using System.Collections.Concurrent;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Jobs 15–16: the notification hub over long polling, and the PBX event log.</summary>
public class HubTests
{
    /// <summary>A SignalR client on the hub that keeps every call the hub makes, by method name.</summary>
    sealed class Agent : IDisposable
    {
        /// <summary>
        /// With useDefaultUrl false the given URL, already ending in "signalr", is used as the
        /// endpoint without another path appended.
        /// </summary>
        public readonly HubConnection Connection = new HubConnection(Browser.Root + "signalr", useDefaultUrl: false);
        public readonly IHubProxy Hub;
        /// <summary>
        /// Filled by the hub subscriptions on the connection's threads and emptied by WaitFor on
        /// the test thread.
        /// </summary>
        public readonly BlockingCollection<(string method, IList<JToken> args)> Calls = new();

        public Agent()
        {
            Hub = Connection.CreateHubProxy("notificationHub");
            // Subscriptions are made before Start, so calls arriving right after the connection
            // opens are not lost.
            foreach (var method in new[] { "receiveTime", "RecieveNotification" })
                Hub.Subscribe(method).Received += args => Calls.Add((method, args));
            // Long polling is forced and Start is waited on, so the constructor returns only once
            // connected.
            Connection.Start(new LongPollingTransport()).Wait();
        }

        /// <summary>
        /// Takes calls in arrival order until one matches and returns its arguments; non-matching
        /// calls are dropped, so a later WaitFor will not see them. Each wait is the time left,
        /// clamped at zero: with 20 seconds and 18 gone, TryTake waits at most 2.
        /// </summary>
        public IList<JToken> WaitFor(Func<string, IList<JToken>, bool> match, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (Calls.TryTake(out var call, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                if (match(call.method, call.args)) return call.args;
            // Reached when TryTake returns false because the deadline passed with no matching
            // call.
            throw new TimeoutException("no matching hub call");
        }

        public void Dispose() => Connection.Stop();
    }

    [Fact]
    public async Task HubPushesStateNoticeAndCallbackToTheBoundExtension()
    {
        using var agent = new Agent();
        // Binds extension 1005 to this connection; the server must store this connection's id on
        // that row.
        await agent.Hub.Invoke("sendNotifications", "1005");
        Assert.Equal(agent.Connection.ConnectionId, Db.Scalar("SELECT Connection_Id FROM Admin_Extention_Master WHERE Extention_No = '1005'"));
        // The five-argument receiveTime carries state text at index 2 and the admin notice and its
        // sender at 3 and 4.
        var time = agent.WaitFor((m, a) => m == "receiveTime" && a.Count == 5);
        Assert.StartsWith("<b>State :</b>Idle   <b>Time :</b>", (string)time[2]);

        // The notice set on the row must arrive in a push, after which the server clears it: the
        // next push has an empty notice and the column reads DBNull.
        Db.Execute("UPDATE Admin_Extention_Master SET Admin_notification = @p0, notification_Sender = 'admin' WHERE Extention_No = '1005'", "Team meeting at 5");
        agent.WaitFor((m, a) => m == "receiveTime" && a.Count == 5 && (string)a[3] == "Team meeting at 5" && (string)a[4] == "admin");
        agent.WaitFor((m, a) => m == "receiveTime" && a.Count == 5 && (string)a[3] == "");
        Assert.Equal(DBNull.Value, Db.Scalar("SELECT Admin_notification FROM Admin_Extention_Master WHERE Extention_No = '1005'"));

        // The second argument is JSON text whose CB_PhoneNo must be the seeded callback number.
        var callback = agent.WaitFor((m, a) => m == "RecieveNotification" && (string)a[0] == "CallBack");
        Assert.Equal("9876500011", (string)JObject.Parse((string)callback[1])["CB_PhoneNo"]);

        // With no ACD campaigns on the extension, the agent gets its state instead.
        Db.Execute("DELETE FROM Extention_ACD WHERE Extention_No = '1005'");
        // The finally restores the ACD row even when the wait times out, so later tests still find
        // the seeded extension.
        try { agent.WaitFor((m, a) => m == "RecieveNotification" && (string)a[0] == "Idle"); }
        finally { Db.Execute("INSERT INTO Extention_ACD (Extention_No, Campaign_Id, ACD_Code, Pause_extention) VALUES ('1005', 1, '5001', 0)"); }
    }

    [Fact]
    public async Task SendNotPushesNowAndAgainWhenTheExtensionsChange()
    {
        using var agent = new Agent();
        await agent.Hub.Invoke("sendNotifications", "1005");
        await agent.Hub.Invoke("SendNot");
        // SendNot must push a two-argument receiveTime within 5 seconds, and touching Last_Time
        // must cause another within 10.
        agent.WaitFor((m, a) => m == "receiveTime" && a.Count == 2, 5);
        Db.Execute("UPDATE Admin_Extention_Master SET Last_Time = GETDATE() WHERE Extention_No = '1005'");
        agent.WaitFor((m, a) => m == "receiveTime" && a.Count == 2, 10);
    }

    [Fact]
    public void PbxLogGetsTheConnectionAndWhatTheManagerSends()
    {
        // Four levels up from the test output folder, the run folder holds the manager input file
        // and the daily log file.
        string run = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.run"));
        // The log name ends in today's date as ddMMyyyy; the line carries a new Guid so only this
        // run's write can match.
        string log = Path.Combine(run, "D:\\asterisk" + DateTime.Now.ToString("ddMMyyyy") + ".txt"), line = "Event: Hangup-" + Guid.NewGuid();
        File.AppendAllText(Path.Combine(run, "asterisk.in"), line + "\r\n");
        // Polls up to 40 times at 500 ms, about 20 seconds, then reads the log anyway; a log never
        // written makes ReadAllText throw.
        for (int i = 0; i < 40 && !(File.Exists(log) && File.ReadAllText(log).Contains(line)); i++) Thread.Sleep(500);
        var text = File.ReadAllText(log);
        Assert.Contains(" connect" + Environment.NewLine, text);
        Assert.Contains(line, text);
    }
}
