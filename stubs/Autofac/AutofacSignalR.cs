// Stand-in for Autofac.SignalR (not served here): hubs from an Autofac container.
using System;
using System.Reflection;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Microsoft.AspNet.SignalR;

namespace Autofac.Integration.SignalR
{
    /// <summary>
    /// Creates hubs from an Autofac lifetime scope.
    /// </summary>
    public class AutofacDependencyResolver : Microsoft.AspNet.SignalR.IDependencyResolver
    {
        private readonly ILifetimeScope _lifetimeScope;

        /// <summary>
        /// Creates the resolver over a lifetime scope.
        /// </summary>
        public AutofacDependencyResolver(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// The registered service, or null.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return _lifetimeScope.ResolveOptional(serviceType);
        }
    }

    /// <summary>
    /// Hub registrations.
    /// </summary>
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Registers the assemblies' hubs, owned by their caller.
        /// </summary>
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterHubs(this ContainerBuilder builder, params Assembly[] assemblies)
        {
            return builder.RegisterAssemblyTypes(assemblies)
                .Where(t => typeof(Hub).IsAssignableFrom(t))
                .ExternallyOwned();
        }
    }
}
