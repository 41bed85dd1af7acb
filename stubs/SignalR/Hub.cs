// Stand-in for Microsoft.AspNet.SignalR 2 (not served here): the hub members alveLix calls.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Base of a hub; an instance serves one call of one connection.
    /// </summary>
    public abstract class Hub : IDisposable
    {
        /// <summary>
        /// The clients this hub can call.
        /// </summary>
        public HubConnectionContext Clients { get; internal set; }

        /// <summary>
        /// The calling connection and its user.
        /// </summary>
        public HubCallerContext Context { get; internal set; }

        /// <summary>
        /// Called when a connection starts.
        /// </summary>
        public virtual Task OnConnected()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a connection ends.
        /// </summary>
        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when a connection comes back.
        /// </summary>
        public virtual Task OnReconnected()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes the hub.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes the hub's resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// The connection and user of a hub call.
    /// </summary>
    public class HubCallerContext
    {
        internal HubCallerContext(string connectionId, IPrincipal user)
        {
            ConnectionId = connectionId;
            User = user;
        }

        /// <summary>
        /// The calling connection's id.
        /// </summary>
        public string ConnectionId { get; }

        /// <summary>
        /// The signed-in user of the call.
        /// </summary>
        public IPrincipal User { get; }
    }

    /// <summary>
    /// Picks the connections of a hub to call; calls on the returned objects are queued for them.
    /// </summary>
    public class HubConnectionContext
    {
        private readonly string _hubName;
        private readonly string _callerId;

        internal HubConnectionContext(string hubName, string callerId)
        {
            _hubName = hubName;
            _callerId = callerId;
        }

        /// <summary>
        /// The calling connection.
        /// </summary>
        public dynamic Caller => new ClientProxy(_hubName, new[] { _callerId });

        /// <summary>
        /// Every connection of the hub.
        /// </summary>
        public dynamic All => new ClientProxy(_hubName, null);

        /// <summary>
        /// One connection.
        /// </summary>
        public dynamic Client(string connectionId)
        {
            return new ClientProxy(_hubName, new[] { connectionId });
        }

        /// <summary>
        /// Some connections.
        /// </summary>
        public dynamic Clients(IList<string> connectionIds)
        {
            return new ClientProxy(_hubName, connectionIds);
        }
    }

    /// <summary>
    /// Access to a hub's clients from outside a hub call.
    /// </summary>
    public interface IHubContext
    {
        /// <summary>
        /// The hub's clients.
        /// </summary>
        HubConnectionContext Clients { get; }
    }

    /// <summary>
    /// An error a hub method answers its caller with.
    /// </summary>
    public class HubException : Exception
    {
        /// <summary>
        /// Creates the error.
        /// </summary>
        public HubException(string message, object errorData)
            : base(message)
        {
            ErrorData = errorData;
        }

        /// <summary>
        /// Data sent to the caller with the message.
        /// </summary>
        public object ErrorData { get; }
    }

    /// <summary>
    /// Queues each method called on it, with its arguments, for the target connections of a hub.
    /// </summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly string _hubName;
        private readonly IList<string> _connectionIds;

        public ClientProxy(string hubName, IList<string> connectionIds)
        {
            _hubName = hubName;
            _connectionIds = connectionIds;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var call = JToken.FromObject(new { Method = binder.Name, Args = args });
            var targets = _connectionIds == null
                ? HubConnection.All.Values
                : _connectionIds.Select(id => HubConnection.All.TryGetValue(id, out var c) ? c : null);
            foreach (var connection in targets.Where(c => c != null && c.HubName == _hubName))
            {
                // Calls are queued in process, unlike SignalR, which sends them to the clients.
                // Ids with no connection, or connections of another hub, are skipped.
                connection.Calls.Enqueue(call);
            }
            // This gives an already completed task, unlike SignalR, whose task completes once the
            // message is sent.
            result = Task.CompletedTask;
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>
    /// Names a hub for its clients.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        /// <summary>
        /// Creates the attribute.
        /// </summary>
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        /// <summary>
        /// The hub's name.
        /// </summary>
        public string HubName { get; }
    }
}
