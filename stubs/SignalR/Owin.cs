// Stands in for the OWIN start of a SignalR 2 site: Owin.IAppBuilder, MapSignalR (SignalR.Core) and
// the System.Web host module (Microsoft.Owin.Host.SystemWeb), which finds the class named Startup,
// calls its Configuration once and then serves /signalr with the SignalR 2 long-polling protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            builder.Properties["signalr.Path"] = "/signalr";
            return builder;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    class AppBuilder : Owin.IAppBuilder
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public IDictionary<string, object> Properties { get { return properties; } }
    }

    /// <summary>Registered in web.config (system.web/httpModules).</summary>
    public class OwinHttpModule : IHttpModule
    {
        static readonly object sync = new object();
        static bool configured;
        static string path;

        public void Init(HttpApplication application)
        {
            lock (sync)
            {
                if (!configured)
                {
                    configured = true;
                    var builder = new AppBuilder();
                    // Takes the first loaded type named Startup in any namespace; Katana first
                    // honours an OwinStartup attribute or the owin:AppStartup setting, then looks
                    // for Startup in the namespace named after the assembly.
                    var startup = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                        .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); } })
                        .FirstOrDefault(t => t.Name == "Startup" && t.GetMethod("Configuration", new[] { typeof(Owin.IAppBuilder) }) != null);
                    if (startup != null)
                        startup.GetMethod("Configuration", new[] { typeof(Owin.IAppBuilder) }).Invoke(Activator.CreateInstance(startup), new object[] { builder });
                    object mapped;
                    if (builder.Properties.TryGetValue("signalr.Path", out mapped)) path = VirtualPathUtility.ToAbsolute("~" + mapped);
                }
            }
            if (path != null) application.BeginRequest += OnBeginRequest;
        }

        public void Dispose() { }

        static void OnBeginRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var request = application.Request;
            if (!request.Path.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)) return;
            var response = application.Response;
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.ContentType = "application/json";
            try
            {
                var body = Handle(request.Path.Substring(path.Length + 1).TrimEnd('/').ToLowerInvariant(), request);
                if (body == null) response.StatusCode = 404;
                else response.Write(body.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception ex)
            {
                response.StatusCode = 400;
                response.ContentType = "text/plain";
                response.Write(ex.Message);
            }
            application.CompleteRequest();
        }

        /// <summary>One request of the SignalR 2 protocol (long polling).</summary>
        static JObject Handle(string action, HttpRequest request)
        {
            // The .NET client posts its form without a Content-Type, so the body is read here.
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            Func<string, string> param = name => request.QueryString[name] ?? form[name];
            if (action == "negotiate")
            {
                // The token is the bare connection id, whereas SignalR protects its token, binds
                // it to the user and rejects one it cannot unprotect.
                var id = Guid.NewGuid().ToString();
                Connections.All[id] = new Connection(id);
                return new JObject {
                    { "Url", path }, { "ConnectionToken", id }, { "ConnectionId", id },
                    { "KeepAliveTimeout", 20.0 }, { "DisconnectTimeout", Connections.DisconnectTimeout.TotalSeconds },
                    { "ConnectionTimeout", Connections.ConnectionTimeout.TotalSeconds }, { "TryWebSockets", false },
                    { "ProtocolVersion", param("clientProtocol") ?? "1.5" }, { "TransportConnectTimeout", 5.0 }, { "LongPollDelay", 0.0 } };
            }
            if (action == "ping") return new JObject { { "Response", "pong" } };
            // Only long polling is served, whereas SignalR also offers serverSentEvents,
            // foreverFrame and, where supported, webSockets.
            if (param("transport") != "longPolling") throw new InvalidOperationException("Protocol error: Unknown transport.");
            var token = param("connectionToken");
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("Protocol error: Missing connection token.");
            var connection = Connections.All.GetOrAdd(token, t => new Connection(t));
            var data = param("connectionData");
            if (data != null) connection.Hubs = JArray.Parse(data).Select(h => (string)(h["Name"] ?? h["name"])).ToArray();
            switch (action)
            {
                case "connect":
                    Connections.Connected(connection);
                    var init = connection.Poll("-1", TimeSpan.Zero);
                    init["S"] = 1;
                    return init;
                case "start": return new JObject { { "Response", "started" } };
                case "poll":
                case "reconnect": return connection.Poll(param("messageId"), Connections.ConnectionTimeout);
                case "send": return Connections.Invoke(JObject.Parse(param("data")), connection.ConnectionId);
                case "abort": Connections.End(connection, true); return new JObject();
            }
            return null;
        }
    }
}
