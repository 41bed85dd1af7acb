// Stand-in for Microsoft.AspNet.SignalR 2 (not served here): GlobalHost, the hub pipeline and hub contexts.
using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Creates hub instances.
    /// </summary>
    public interface IDependencyResolver
    {
        /// <summary>
        /// Gives an instance of the type, or null.
        /// </summary>
        object GetService(Type serviceType);
    }

    /// <summary>
    /// The hub server's settings.
    /// </summary>
    public static class GlobalHost
    {
        /// <summary>
        /// Creates the hub instance of each call.
        /// </summary>
        public static IDependencyResolver DependencyResolver { get; set; }

        /// <summary>
        /// The modules told about hub calls.
        /// </summary>
        public static HubPipeline HubPipeline { get; } = new HubPipeline();

        /// <summary>
        /// Gives hub contexts.
        /// </summary>
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    /// <summary>
    /// Gives access to a hub's clients from outside a hub call.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// The context of hub <typeparamref name="T"/>.
        /// </summary>
        public IHubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(HubConnection.NameOf(typeof(T)));
        }

        /// <summary>
        /// The context of the hub of that name.
        /// </summary>
        public IHubContext GetHubContext(string hubName)
        {
            return new HubContext(HubConnection.NameOf(HubConnection.FindHub(hubName)));
        }

        private class HubContext : IHubContext
        {
            public HubContext(string hubName)
            {
                Clients = new HubConnectionContext(hubName, null);
            }

            public HubConnectionContext Clients { get; }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>
    /// The modules told about hub calls.
    /// </summary>
    public class HubPipeline
    {
        internal readonly List<HubPipelineModule> Modules = new List<HubPipelineModule>();

        /// <summary>
        /// Adds a module.
        /// </summary>
        public HubPipeline AddModule(HubPipelineModule module)
        {
            Modules.Add(module);
            return this;
        }
    }

    /// <summary>
    /// Base of a module told about hub calls.
    /// </summary>
    public abstract class HubPipelineModule
    {
        /// <summary>
        /// Called when a hub call throws, before the error is answered.
        /// </summary>
        protected internal virtual void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
        }
    }

    /// <summary>
    /// The error of a hub call.
    /// </summary>
    public class ExceptionContext
    {
        internal ExceptionContext(Exception error)
        {
            Error = error;
        }

        /// <summary>
        /// The exception thrown.
        /// </summary>
        public Exception Error { get; }
    }

    /// <summary>
    /// The hub call a module is told about.
    /// </summary>
    public interface IHubIncomingInvokerContext
    {
        /// <summary>
        /// The hub instance called.
        /// </summary>
        Hub Hub { get; }
    }
}
