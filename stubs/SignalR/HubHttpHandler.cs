// Stand-in for the SignalR 2 server transport (not served here): a plain HTTP one, JSON in and out.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Serves <c>connect?hub=NAME</c> (answers the connection id), <c>invoke?connectionId=ID&amp;method=NAME</c>
    /// with a JSON array of arguments as body (answers Result, or Error and ErrorData), <c>poll?connectionId=ID</c>
    /// (answers and clears the client calls queued) and <c>disconnect?connectionId=ID</c>.
    /// </summary>
    public class HubHttpHandler : IHttpHandler
    {
        /// <summary>
        /// The handler keeps no request state.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        /// Serves one operation; the last path segment names it.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var operation = request.Path.Substring(request.Path.LastIndexOf('/') + 1);
            HubConnection connection;
            object answer;
            if (operation == "connect")
            {
                var hubType = HubConnection.FindHub(request.QueryString["hub"]);
                connection = new HubConnection { Id = Guid.NewGuid().ToString(), HubType = hubType, HubName = HubConnection.NameOf(hubType), User = context.User };
                HubConnection.All[connection.Id] = connection;
                answer = Run(connection, context, hub => hub.OnConnected().Wait()) ?? new { ConnectionId = connection.Id };
            }
            else if (!HubConnection.All.TryGetValue(request.QueryString["connectionId"] ?? string.Empty, out connection))
            {
                context.Response.StatusCode = 404;
                return;
            }
            else if (operation == "invoke")
            {
                var args = JArray.Parse(new StreamReader(request.InputStream).ReadToEnd());
                // A method name or argument count that matches no hub method throws here and fails
                // the whole request, where SignalR 2 answers the client with an error result
                // instead.
                var method = connection.HubType.GetMethods().First(m => m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(Hub))
                    && string.Equals(m.Name, request.QueryString["method"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result = null;
                answer = Run(connection, context, hub => result = method.Invoke(hub, values)) ?? new { Result = result };
            }
            else if (operation == "poll")
            {
                var calls = new JArray();
                while (connection.Calls.TryDequeue(out var call))
                {
                    calls.Add(call);
                }
                answer = calls;
            }
            else
            {
                answer = Run(connection, context, hub => hub.OnDisconnected(true).Wait()) ?? new { Disconnected = true };
                HubConnection.All.TryRemove(connection.Id, out connection);
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(answer));
        }

        /// <summary>
        /// Runs the call on a new hub instance as the connection's user (a SignalR connection keeps the user it started with);
        /// gives null, or the error answer after the pipeline modules saw it.
        /// </summary>
        private static object Run(HubConnection connection, HttpContext context, Action<Hub> call)
        {
            Thread.CurrentPrincipal = connection.User;
            var hub = (Hub)GlobalHost.DependencyResolver.GetService(connection.HubType);
            hub.Context = new HubCallerContext(connection.Id, connection.User);
            hub.Clients = new HubConnectionContext(connection.HubName, connection.Id);
            try
            {
                call(hub);
                return null;
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException ? e.InnerException : e;
                foreach (var module in GlobalHost.HubPipeline.Modules)
                {
                    module.OnIncomingError(new ExceptionContext(error), new InvokerContext { Hub = hub });
                }
                // This always sends the exception's message to the client, unlike SignalR 2, which
                // hides the message of any exception other than HubException unless detailed
                // errors are enabled.
                return new { Error = error.Message, ErrorData = (error as HubException)?.ErrorData };
            }
            finally
            {
                hub.Dispose();
            }
        }

        private class InvokerContext : IHubIncomingInvokerContext
        {
            public Hub Hub { get; set; }
        }
    }

    /// <summary>
    /// A client connection to a hub and the client calls queued for it.
    /// </summary>
    internal class HubConnection
    {
        public static readonly ConcurrentDictionary<string, HubConnection> All = new ConcurrentDictionary<string, HubConnection>();

        private static readonly Lazy<Type[]> _hubTypes = new Lazy<Type[]>(() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == typeof(Hub).Assembly.GetName().Name))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract)
            .ToArray());

        public string Id;
        public string HubName;
        public Type HubType;
        public IPrincipal User;
        public readonly ConcurrentQueue<JToken> Calls = new ConcurrentQueue<JToken>();

        public static string NameOf(Type hubType)
        {
            return hubType.GetCustomAttribute<HubNameAttribute>()?.HubName ?? hubType.Name;
        }

        public static Type FindHub(string hubName)
        {
            return _hubTypes.Value.First(t => string.Equals(NameOf(t), hubName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
