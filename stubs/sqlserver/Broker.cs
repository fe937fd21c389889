// Stands in for Microsoft SQL Server: query notifications, and of Service Broker only what SqlDependency's
// listener uses. A request with a query notification header subscribes: the header's id and service are kept
// with the tables its SELECTs read (as PostgreSQL's plan names them); the same id and service again are the
// same subscription. The first INSERT, UPDATE or DELETE, from any connection, that changes one of those tables
// ends the subscription and puts a QueryNotification message on the service's queue, where the listener's
// WAITFOR(RECEIVE ...) takes it (a WAITFOR waits 5 seconds at most). The listener's own batches (broker check,
// procedure, queue, service and dialog setup, conversation timer and end, drops) are known here by their text;
// queues and services live in memory only, and nothing is activated.
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

class Sub { public string Id, Service, Db; public HashSet<string> Tables = new(); }

static class Broker
{
    const string QN = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification";
    static readonly object Lock = new();
    static readonly List<Sub> Subs = new();
    static readonly Dictionary<string, string> Services = new(StringComparer.OrdinalIgnoreCase);  // service -> queue
    static readonly Dictionary<string, Queue<object[]>> Queues = new(StringComparer.OrdinalIgnoreCase);
    static int sent;

    // ALL_HEADERS type 1 of a batch or RPC: notify id, SSB deployment "service=...;local database=...", timeout.
    public static Sub Header(byte[] m)
    {
        for (int p = 4; p < BitConverter.ToInt32(m, 0); p += BitConverter.ToInt32(m, p))
        {
            if (BitConverter.ToUInt16(m, p + 4) != 1) continue;
            int n = BitConverter.ToUInt16(m, p + 6), q = p + 8 + n;
            string ssb = Encoding.Unicode.GetString(m, q + 2, BitConverter.ToUInt16(m, q));
            return new Sub { Id = Encoding.Unicode.GetString(m, p + 8, n), Service = Name(Regex.Match(ssb, "service=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value) };
        }
        return null;
    }

    // The tables in a statement's plan; a change's own table comes first.
    static List<string> Tables(Session s, string sql) =>
        Regex.Matches((string)new NpgsqlCommand("EXPLAIN (FORMAT JSON) " + sql, s.C).ExecuteScalar(), "\"Relation Name\": \"([^\"]*)\"").Select(x => x.Groups[1].Value).ToList();

    public static void Subscribe(Session s, string sql)
    {
        var tables = Tables(s, sql);
        lock (Lock)
        {
            var sub = Subs.Find(x => x.Id == s.Notify.Id && x.Service == s.Notify.Service && x.Db == s.C.Database);  // the same one again is one
            if (sub == null) { (sub = s.Notify).Db = s.C.Database; Subs.Add(sub); }
            sub.Tables.UnionWith(tables);
        }
    }

    public static void Changed(Session s, string sql, string verb)
    {
        if (Subs.Count == 0) return;
        string table = Tables(s, sql).FirstOrDefault();
        lock (Lock)
            foreach (var sub in Subs.Where(x => x.Db == s.C.Database && x.Tables.Contains(table)).ToList())
            {
                Subs.Remove(sub);
                if (!Services.TryGetValue(sub.Service, out var q) || !Queues.TryGetValue(q, out var queue)) continue;
                var db = new NpgsqlCommand("SELECT oid::int FROM pg_database WHERE datname = current_database()", s.C).ExecuteScalar();
                queue.Enqueue(new object[] { QN, Guid.NewGuid(), "<qn:QueryNotification xmlns:qn=\"" + QN + "\" id=\"" + ++sent + "\" type=\"change\" source=\"data\" info=\"" +
                    verb.ToLowerInvariant() + "\" database_id=\"" + db + "\" sid=\"0x01\"><qn:Message>" + SecurityElement.Escape(sub.Id) + "</qn:Message></qn:QueryNotification>" });
                Monitor.PulseAll(Lock);
            }
    }

    // The listener's batches; false for any other.
    public static bool Batch(Session s, string sql, Scope sc)
    {
        Match m;
        if (Regex.IsMatch(sql, @"^\s*select is_broker_enabled from sys\.databases", RegexOptions.IgnoreCase))
            Rows(s, sc, new[] { "is_broker_enabled" }, new[] { "boolean" }, new() { new object[] { true } });
        else if ((m = Regex.Match(sql, @"WAITFOR\(RECEIVE TOP \(1\) .* from (\S+)\), TIMEOUT @p2;")).Success)
            Receive(s, sc, Name(m.Groups[1].Value), Convert.ToInt32(sc.V["@p2"].Val));
        else if ((m = Regex.Match(sql, @"CREATE SERVICE (\S+) ON QUEUE (\S+) ")).Success)
        {
            lock (Lock) { Queues.TryAdd(Name(m.Groups[2].Value), new()); Services[Name(m.Groups[1].Value)] = Name(m.Groups[2].Value); }
            Done(s, sc);
            s.O?.Token(0xAC).U16(2).BVar("@dialog_handle").B(1).I32(0).U16(0).B(0x24).B(16).B(16).Bytes(Guid.NewGuid().ToByteArray());
        }
        else if ((m = Regex.Match(sql, @"DROP SERVICE (\S+); DROP QUEUE (\S+);")).Success)
        {
            lock (Lock) { Services.Remove(Name(m.Groups[1].Value)); Queues.Remove(Name(m.Groups[2].Value)); }
            Done(s, sc);
        }
        else if (Regex.IsMatch(sql, @"^\s*(CREATE PROCEDURE \[SqlQueryNotificationStoredProcedure-|END CONVERSATION @p1;\s*$)")) Done(s, sc);
        else return false;
        return true;
    }

    static string Name(string n) => n.Trim('[', ']', '\'', '"');

    static void Receive(Session s, Scope sc, string queue, int timeout)
    {
        var rows = new List<object[]>();
        lock (Lock)
        {
            if (!Queues.TryGetValue(queue, out var q)) throw new Err(208, "Invalid object name '" + queue + "'.");
            var until = DateTime.UtcNow.AddMilliseconds(Math.Min(timeout, 5000));
            for (int left; q.Count == 0 && (left = (int)(until - DateTime.UtcNow).TotalMilliseconds) > 0;) Monitor.Wait(Lock, left);
            if (q.Count > 0) rows.Add(q.Dequeue());
        }
        Rows(s, sc, new[] { "message_type_name", "conversation_handle", "message_body" }, new[] { "text", "uuid", "xml" }, rows);
    }

    static void Rows(Session s, Scope sc, string[] names, string[] types, List<object[]> rows)
    {
        s.O?.Rows(names, types, rows);
        s.O?.Done(sc.InProc ? (byte)0xFF : (byte)0xFD, s.NoCount ? 1 : 0x11, 0xC1, rows.Count);
    }

    static void Done(Session s, Scope sc) => s.O?.Done(sc.InProc ? (byte)0xFF : (byte)0xFD, 1, 0, 0);
}
