// Stands in for SignalR 2's connection tracking (Microsoft.AspNet.SignalR.Transports:
// ITransportHeartbeat, ITrackingConnection): each connection keeps the messages not yet polled;
// one that has not polled for longer than the disconnect timeout is not alive and is dropped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Transports
{
    public interface ITrackingConnection
    {
        string ConnectionId { get; }
        bool IsAlive { get; }
    }

    public interface ITransportHeartbeat
    {
        IList<ITrackingConnection> GetConnections();
    }
}

namespace Microsoft.AspNet.SignalR
{
    using Microsoft.AspNet.SignalR.Transports;

    class Connection : ITrackingConnection
    {
        readonly List<KeyValuePair<long, JToken>> messages = new List<KeyValuePair<long, JToken>>();
        long lastId;
        int polls, pollNumber;
        DateTime lastSeen = DateTime.UtcNow;
        bool aborted;

        public Connection(string connectionId) { ConnectionId = connectionId; Hubs = new string[0]; }
        public string ConnectionId { get; private set; }
        public string[] Hubs { get; set; }

        public bool IsAlive
        {
            get { lock (this) return !aborted && (polls > 0 || DateTime.UtcNow - lastSeen < Connections.DisconnectTimeout); }
        }

        public void Send(JToken message)
        {
            lock (this)
            {
                messages.Add(new KeyValuePair<long, JToken>(++lastId, message));
                if (messages.Count > 1000) messages.RemoveAt(0);
                Monitor.PulseAll(this);
            }
        }

        /// <summary>Waits until there are messages after messageId (or the timeout, or the
        /// connection's end, or a newer poll) and returns the persistent response.</summary>
        public JObject Poll(string messageId, TimeSpan timeout)
        {
            lock (this)
            {
                long after;
                long.TryParse(messageId, out after);
                messages.RemoveAll(m => m.Key <= after);
                int number = ++pollNumber;
                polls++;
                try
                {
                    var until = DateTime.UtcNow + timeout;
                    while (messages.Count == 0 && !aborted && number == pollNumber && DateTime.UtcNow < until)
                        Monitor.Wait(this, until - DateTime.UtcNow);
                }
                finally
                {
                    // also when the host aborts the request thread
                    polls--;
                    lastSeen = DateTime.UtcNow;
                }
                var response = new JObject { { "C", lastId.ToString() }, { "M", new JArray(messages.Select(m => m.Value)) } };
                if (aborted) response["D"] = 1;
                return response;
            }
        }

        /// <summary>Ends the connection: pending and later polls answer {"D":1}; false if it had ended.</summary>
        public bool Abort()
        {
            lock (this)
            {
                if (aborted) return false;
                aborted = true;
                Monitor.PulseAll(this);
                return true;
            }
        }
    }

    class Heartbeat : ITransportHeartbeat
    {
        public IList<ITrackingConnection> GetConnections() { return Connections.All.Values.ToList<ITrackingConnection>(); }
    }

    /// <summary>The server's state: open connections, the hubs of the site and calls into them.</summary>
    static class Connections
    {
        public static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(110);
        public static readonly ConcurrentDictionary<string, Connection> All = new ConcurrentDictionary<string, Connection>();
        public static readonly Heartbeat Heartbeat = new Heartbeat();
        internal static readonly Timer Sweeper = new Timer(Sweep, null, 5000, 5000);
        static Dictionary<string, Type> hubs;

        static void Sweep(object state)
        {
            Connection removed;
            foreach (var connection in All.Values.Where(c => !c.IsAlive).ToList())
                if (All.TryRemove(connection.ConnectionId, out removed)) End(connection, false);
        }

        public static void End(Connection connection, bool stopCalled)
        {
            if (!connection.Abort()) return;
            foreach (var hub in connection.Hubs)
                Try(() => NewHub(hub, connection.ConnectionId).OnDisconnected(stopCalled));
        }

        public static void Connected(Connection connection)
        {
            foreach (var hub in connection.Hubs)
                Try(() => NewHub(hub, connection.ConnectionId).OnConnected());
        }

        static void Try(Func<Task> call)
        {
            try { call(); } catch (Exception ex) { Console.Error.WriteLine(ex); }
        }

        public static string HubName(Type type)
        {
            var attribute = (HubNameAttribute)Attribute.GetCustomAttribute(type, typeof(HubNameAttribute));
            return attribute != null ? attribute.HubName : type.Name;
        }

        static Dictionary<string, Type> Hubs()
        {
            if (hubs != null) return hubs;
            var found = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract))
                    found[HubName(type)] = type;
            }
            return hubs = found;
        }

        static Hub NewHub(string hubName, string connectionId)
        {
            Type type;
            if (!Hubs().TryGetValue(hubName, out type)) throw new InvalidOperationException("'" + hubName + "' Hub could not be resolved.");
            // Hubs need a parameterless constructor here, whereas SignalR builds them through its
            // dependency resolver, so a hub that takes constructor arguments works only there.
            var hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext(connectionId);
            return hub;
        }

        /// <summary>Runs a client's hub invocation {"H","M","A","I"} and returns {"I","R"} or {"I","E"}.</summary>
        public static JObject Invoke(JObject invocation, string connectionId)
        {
            var response = new JObject { { "I", invocation["I"] } };
            try
            {
                var hub = NewHub((string)invocation["H"], connectionId);
                var name = (string)invocation["M"];
                var args = (JArray)invocation["A"] ?? new JArray();
                var method = hub.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                    m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object) && m.GetParameters().Length == args.Count &&
                    string.Equals(MethodName(m), name, StringComparison.OrdinalIgnoreCase));
                if (method == null) throw new InvalidOperationException("'" + name + "' method could not be resolved.");
                var parameters = method.GetParameters();
                var values = parameters.Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result;
                try { result = method.Invoke(hub, values); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
                var task = result as Task;
                if (task != null)
                {
                    task.Wait();
                    var property = task.GetType().GetProperty("Result");
                    result = method.ReturnType.IsGenericType ? property.GetValue(task, null) : null;
                }
                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task))
                    response["R"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                var inner = ex is AggregateException ? ex.InnerException : ex;
                // Any exception's message goes back to the client, whereas SignalR sends a generic
                // error unless detailed errors are enabled or a HubException is thrown.
                response["E"] = inner.Message;
            }
            return response;
        }

        static string MethodName(MethodInfo method)
        {
            var attribute = (HubMethodNameAttribute)Attribute.GetCustomAttribute(method, typeof(HubMethodNameAttribute));
            return attribute != null ? attribute.MethodName : method.Name;
        }
    }
}
