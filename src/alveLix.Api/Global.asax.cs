/*
 * At start the application points Web API and SignalR at one Autofac container, adds an
 * error-handling module to the hub pipeline, and creates the PostgreSQL schema if it is absent. It
 * then starts seven subscriber groups and a timer that runs the auction jobs every ten seconds.
 * Register builds the container and hands it to both resolvers, so controllers, hubs and timer
 * runs all get services from the same registrations. The order matters: RunAuctions resolves its
 * services through GlobalConfiguration, so Register must run before the timer starts.
 */
using alveLix.Api.Helpers;
using alveLix.Api.Hubs;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Data;
using alveLix.Services.Auctions;
using alveLix.Services.Auctions.Subscribers;
using alveLix.Services.Audit;
using alveLix.Services.Audit.Subscribers;
using alveLix.Services.Bid.Subscribers;
using alveLix.Services.Chat.Subscribers;
using alveLix.Services.Localization.Subscribers;
using alveLix.Services.Models;
using alveLix.Services.Users.Subscribers;
using Autofac;
using Autofac.Integration.SignalR;
using Autofac.Integration.WebApi;
using Microsoft.AspNet.SignalR;
using ServiceStack.Redis;
using System;
using System.Configuration;
using System.Threading;
using System.Web.Http;

namespace alveLix.Api
{
    /// <summary>
    /// Starts the API: container, routes, hub pipeline, schema, subscribers and the auctions timer
    /// </summary>
    public class WebApiApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Kept in a static field so the timer stays referenced for the life of the application; a
        /// System.Threading.Timer with no live reference can be garbage collected and stop firing.
        /// </summary>
        private static Timer _auctionsTimer;

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(Register);
            GlobalHost.HubPipeline.AddModule(new ErrorHandlingPipelineModule());

            // A separate context is opened only to create the schema and is disposed at once.
            // EnsureCreated creates the database, tables and seed rows only when the database does
            // not exist, and leaves an existing database unchanged.
            using (var context = new AuctionObjectContext(ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString))
            {
                context.Database.EnsureCreated();
            }

            new AuctionSubscribers().Start();
            new AuditSubscribers().Start();
            new BidSubscribers().Start();
            new ChatSubscribers().Start();
            new UserSubscribers().Start();
            new LocalizationSubscribers().Start();
            new AuctionHubSubscribers().Start();

            // The first run starts after 10 seconds, then every 10 seconds. System.Threading.Timer
            // does not wait for a callback to finish, so a run that takes longer than the period
            // can overlap the next one.
            _auctionsTimer = new Timer(RunAuctions, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Configures Web API and the container
        /// </summary>
        /// <param name="config">Configuration</param>
        public static void Register(HttpConfiguration config)
        {
            // One container serves both Web API and SignalR, so hubs and controllers share the
            // same registrations.
            var container = BuildContainer();
            config.DependencyResolver = new AutofacWebApiDependencyResolver(container);
            GlobalHost.DependencyResolver = new AutofacDependencyResolver(container);
            config.MapHttpAttributeRoutes();
            // Action parameters of type DataTablesParam are bound by DataTablesModelBinding
            // instead of the default binder.
            config.BindParameter(typeof(DataTablesParam), new DataTablesModelBinding());
        }

        /// <summary>
        /// Builds the container: controllers, services, repositories, cache, hub service and hubs
        /// </summary>
        /// <returns>Container</returns>
        public static IContainer BuildContainer()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString;
            var builder = new ContainerBuilder();

            builder.RegisterApiControllers(typeof(WebApiApplication).Assembly);
            builder.RegisterHubs(typeof(WebApiApplication).Assembly);
            // One context per lifetime scope: within a request or a timer run, every resolve of
            // IDbContext returns the same instance, disposed with the scope.
            builder.Register(c => new AuctionObjectContext(connectionString)).As<IDbContext>().InstancePerLifetimeScope();
            builder.RegisterGeneric(typeof(EfRepository<>)).As(typeof(IRepository<>)).InstancePerLifetimeScope();
            // The Redis pool is a singleton built from the RedisUri setting. Each lifetime scope
            // takes its own client from it.
            builder.Register(c => new PooledRedisClientManager(new[] { ConfigurationManager.AppSettings["RedisUri"] })).SingleInstance();
            builder.Register(c => c.Resolve<PooledRedisClientManager>().GetClient()).As<IRedisClient>().InstancePerLifetimeScope();
            // Every class in the services assembly whose name ends in Service is resolved through
            // each interface it implements. A class without that suffix is not registered.
            builder.RegisterAssemblyTypes(typeof(IAuctionService).Assembly)
                .Where(t => t.Name.EndsWith("Service")).AsImplementedInterfaces().InstancePerLifetimeScope();

            return builder.Build();
        }

        private static void RunAuctions(object state)
        {
            try
            {
                // A fresh scope for each run gives that run its own context, repositories and
                // Redis client, all disposed at the end of the using block.
                using (var scope = GlobalConfiguration.Configuration.DependencyResolver.BeginScope())
                {
                    var auctionService = (IAuctionService)scope.GetService(typeof(IAuctionService));
                    var auditService = (IAuditService)scope.GetService(typeof(IAuditService));

                    // The first call filters on state Pending with no execution state, and the
                    // second on execution state Paused with no state. FinishAuctions follows, and
                    // all three use the audit service from the same scope.
                    auctionService.StartAuctions(AuctionStateEnum.Pending, null, auditService);
                    auctionService.StartAuctions(null, AuctionExecutionStateEnum.Paused, auditService);
                    auctionService.FinishAuctions(auditService);
                }
            }
            catch (Exception ex)
            {
                // an error of one run is logged; the timer runs again
                Logger.LogError(Guid.Empty, Guid.Empty, ex.Message, ex);
            }
        }
    }
}
