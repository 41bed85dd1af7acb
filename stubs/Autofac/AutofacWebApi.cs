// Stand-in for Autofac.WebApi2 (not served here): the members alveLix calls, over Autofac.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Autofac.Builder;
using Autofac.Core.Lifetime;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
    /// <summary>
    /// Web API services from an Autofac lifetime scope.
    /// </summary>
    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        private readonly ILifetimeScope _lifetimeScope;

        /// <summary>
        /// Creates the scope over a lifetime scope.
        /// </summary>
        public AutofacWebApiDependencyScope(ILifetimeScope lifetimeScope)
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

        /// <summary>
        /// Every registered service of the type.
        /// </summary>
        public IEnumerable<object> GetServices(Type serviceType)
        {
            return ((IEnumerable)_lifetimeScope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();
        }

        /// <summary>
        /// Ends the lifetime scope.
        /// </summary>
        public void Dispose()
        {
            _lifetimeScope.Dispose();
        }
    }

    /// <summary>
    /// Web API services from an Autofac container, with a request-tagged lifetime scope per request.
    /// </summary>
    public class AutofacWebApiDependencyResolver : AutofacWebApiDependencyScope, IDependencyResolver
    {
        /// <summary>
        /// Creates the resolver over the container.
        /// </summary>
        public AutofacWebApiDependencyResolver(ILifetimeScope container)
            : base(container)
        {
            Container = container;
        }

        /// <summary>
        /// The container.
        /// </summary>
        public ILifetimeScope Container { get; }

        /// <summary>
        /// Starts the scope of one request.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            return new AutofacWebApiDependencyScope(Container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));
        }
    }

    /// <summary>
    /// Web API registrations.
    /// </summary>
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Registers the assemblies' API controllers, one per request.
        /// </summary>
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            // Controllers are made one per request scope here, unlike Autofac.WebApi2, which
            // leaves them one per dependency unless InstancePerRequest is added.
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .InstancePerRequest();
        }

        /// <summary>
        /// One instance per request scope.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InstancePerRequest<TLimit, TActivatorData, TStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
        {
            return registration.InstancePerMatchingLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag);
        }
    }
}
