// Stands in for the hub API of ASP.NET SignalR 2 (Microsoft.AspNet.SignalR.Core): Hub, HubName,
// HubMethodName, GlobalHost.ConnectionManager.GetHubContext<T>().Clients.Client(id) and
// GlobalHost.DependencyResolver, as ReadFromSql calls them. Messages go out through Connections.cs.
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Transports;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName) { HubName = hubName; }
        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName) { MethodName = methodName; }
        public string MethodName { get; private set; }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public virtual Task OnConnected() { return Task.FromResult(0); }
        public virtual Task OnDisconnected(bool stopCalled) { return Task.FromResult(0); }
    }

    /// <summary>
    /// Carries only ConnectionId, whereas SignalR's HubCallerContext also gives Request, User,
    /// Headers and QueryString.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId) { ConnectionId = connectionId; }
        public string ConnectionId { get; private set; }
    }

    public static class GlobalHost
    {
        static readonly ConnectionManager connectionManager = new ConnectionManager();
        static readonly DependencyResolver dependencyResolver = new DependencyResolver();
        public static ConnectionManager ConnectionManager { get { return connectionManager; } }
        public static DependencyResolver DependencyResolver { get { return dependencyResolver; } }
    }

    public class DependencyResolver
    {
        public T Resolve<T>()
        {
            // Any other type resolves to null here, whereas SignalR's default resolver also
            // supplies services such as IConnectionManager.
            return typeof(T) == typeof(ITransportHeartbeat) ? (T)(object)Connections.Heartbeat : default(T);
        }
    }

    public class ConnectionManager
    {
        public HubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(Connections.HubName(typeof(T)));
        }
    }

    public class HubContext
    {
        public HubContext(string hubName) { Clients = new HubClients(hubName); }
        public HubClients Clients { get; private set; }
    }

    /// <summary>
    /// Only Client(id) is offered, whereas SignalR's hub context clients also reach All, Group and
    /// User.
    /// </summary>
    public class HubClients
    {
        readonly string hubName;
        public HubClients(string hubName) { this.hubName = hubName; }

        /// <summary>A caller for one connection: any method called on it becomes a hub invocation
        /// {"H","M","A"} in that connection's next poll.</summary>
        public dynamic Client(string connectionId) { return new ClientProxy(hubName, connectionId); }
    }

    class ClientProxy : DynamicObject
    {
        readonly string hubName, connectionId;
        public ClientProxy(string hubName, string connectionId) { this.hubName = hubName; this.connectionId = connectionId; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var message = new JObject { { "H", hubName }, { "M", binder.Name }, { "A", JArray.FromObject(args) } };
            Connection connection;
            if (Connections.All.TryGetValue(connectionId, out connection)) connection.Send(message);
            result = Task.FromResult(0);
            return true;
        }
    }
}
