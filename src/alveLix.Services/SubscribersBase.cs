/*
 * Provides the shared plumbing for Redis channel subscribers: a pooled Redis client manager built
 * from the RedisUri app setting, a per-message Autofac scope with database registrations, and a
 * background subscription loop. Subclasses call StartThread with a channel name and a handler, and
 * the handler calls GetScope for each message it saves. GetScope reads the container from the Web
 * API dependency resolver, so that resolver must already be an Autofac one before any message
 * arrives.
 */
using System;
using System.Web.Http;
using System.Configuration;
using Autofac;
using Autofac.Integration.WebApi;
using ServiceStack.Redis;
using alveLix.Data;
using alveLix.Core.Data;

namespace alveLix.Services
{
    public abstract class SubscribersBase
    {
        private PooledRedisClientManager redisFactory;
        protected SubscribersBase()
        {
            string redisUrl = ConfigurationManager.AppSettings["RedisUri"];

            this.redisFactory = new PooledRedisClientManager(new string[] { redisUrl });
        }


        protected ILifetimeScope GetScope()
        {
            var connectionString = ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString;
            var resolver = GlobalConfiguration.Configuration.DependencyResolver as AutofacWebApiDependencyResolver;
            var container = resolver.Container;
            // The child scope registers the database context for the alveLixSqlDatabase connection
            // string and the generic EF repositories once per scope, so every repository a handler
            // resolves from it uses the same context.
            return container.BeginLifetimeScope(cb =>
            {
                cb.Register(c => new AuctionObjectContext(connectionString)).As<IDbContext>().InstancePerLifetimeScope();
                cb.RegisterGeneric(typeof(EfRepository<>)).As(typeof(IRepository<>)).InstancePerLifetimeScope();
            });
        }
        protected virtual void StartThread(string subscribeToChannelName, Action<string, string> onMessage)
        {
            // Runs on a pool thread because SubscribeToChannels blocks while it listens.
            System.Threading.ThreadPool.QueueUserWorkItem((x) =>
            {
                try
                {
                    using (var redis = redisFactory.GetClient())
                    using (var subscription = redis.CreateSubscription())
                    {
                        subscription.OnSubscribe = channel =>
                        {
                        };

                        subscription.OnUnSubscribe = channel =>
                        {
                        };
                        subscription.OnMessage = onMessage;

                        subscription.SubscribeToChannels(subscribeToChannelName);
                    }
                }
                catch (Exception ex)
                {
                    // reported, then subscribed again: the channel's messages keep arriving
                    System.Diagnostics.Trace.TraceError("Subscription to " + subscribeToChannelName + " ended: " + ex);
                    System.Threading.Thread.Sleep(1000);
                    StartThread(subscribeToChannelName, onMessage);
                };
            });
        }
    }
    
}
