// Stand-in for ServiceStack.Redis v3 (not served here): the members alveLix calls, over StackExchange.Redis; values are stored as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace ServiceStack.Redis
{
    public class PooledRedisClientManager
    {
        private static readonly Dictionary<string, ConnectionMultiplexer> _connections = new Dictionary<string, ConnectionMultiplexer>();
        private readonly string _host;

        public PooledRedisClientManager(params string[] readWriteHosts)
        {
            // Only the first host is kept, where the real manager can spread clients over every
            // read-write host listed.
            _host = readWriteHosts[0];
        }

        /// <summary>
        /// Clients from every manager share one multiplexer per host string, opened on first use
        /// and never closed, whereas the real pool hands out separate pooled connections.
        /// </summary>
        public IRedisClient GetClient()
        {
            ConnectionMultiplexer connection;
            lock (_connections)
            {
                if (!_connections.TryGetValue(_host, out connection))
                    _connections[_host] = connection = ConnectionMultiplexer.Connect(_host);
            }
            return new RedisClient(connection);
        }
    }

    public interface IRedisClient : IDisposable
    {
        IRedisTypedClient<T> As<T>();
        bool SetEntryInHash(string hashId, string key, string value);
        Dictionary<string, string> GetAllEntriesFromHash(string hashId);
        long PublishMessage(string toChannel, string message);
        IRedisSubscription CreateSubscription();
    }

    public interface IRedisTypedClient<T> : IDisposable
    {
        T GetValue(string key);
        void SetEntry(string key, T value);
        T Store(T entity);
        T GetById(object id);
        IList<T> GetAll();
        void Delete(T entity);
        void DeleteAll();
    }

    public interface IRedisSubscription : IDisposable
    {
        Action<string> OnSubscribe { get; set; }
        Action<string> OnUnSubscribe { get; set; }
        Action<string, string> OnMessage { get; set; }
        /// <summary>
        /// Takes a single channel, where ServiceStack's SubscribeToChannels takes any number of
        /// them.
        /// </summary>
        void SubscribeToChannels(string channel);
    }

    internal static class RedisJson
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, _settings);
        }
    }

    public class RedisClient : IRedisClient
    {
        private readonly ConnectionMultiplexer _connection;

        internal RedisClient(ConnectionMultiplexer connection)
        {
            _connection = connection;
        }

        public IRedisTypedClient<T> As<T>()
        {
            return new RedisTypedClient<T>(_connection.GetDatabase());
        }

        public bool SetEntryInHash(string hashId, string key, string value)
        {
            return _connection.GetDatabase().HashSet(hashId, key, value);
        }

        public Dictionary<string, string> GetAllEntriesFromHash(string hashId)
        {
            return _connection.GetDatabase().HashGetAll(hashId).ToDictionary(e => (string)e.Name, e => (string)e.Value);
        }

        public long PublishMessage(string toChannel, string message)
        {
            return _connection.GetSubscriber().Publish(RedisChannel.Literal(toChannel), message);
        }

        public IRedisSubscription CreateSubscription()
        {
            return new RedisSubscription(_connection.GetSubscriber());
        }

        // The connection is shared by the pool and stays open.
        public void Dispose()
        {
        }
    }

    internal class RedisTypedClient<T> : IRedisTypedClient<T>
    {
        private readonly IDatabase _db;
        private readonly string _ids = "ids:" + typeof(T).Name;

        public RedisTypedClient(IDatabase db)
        {
            _db = db;
        }

        private static string Urn(object id)
        {
            return "urn:" + typeof(T).Name + ":" + id;
        }

        private static string IdOf(T entity)
        {
            return Convert.ToString((typeof(T).GetProperty("Id") ?? typeof(T).GetProperty("Code"))?.GetValue(entity, null));
        }

        private static T Read(RedisValue value)
        {
            return value.IsNull ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }

        public T GetValue(string key)
        {
            return Read(_db.StringGet(key));
        }

        public void SetEntry(string key, T value)
        {
            _db.StringSet(key, RedisJson.Serialize(value));
        }

        public T Store(T entity)
        {
            var id = IdOf(entity);
            SetEntry(Urn(id), entity);
            _db.SetAdd(_ids, id);
            return entity;
        }

        public T GetById(object id)
        {
            return GetValue(Urn(id));
        }

        public IList<T> GetAll()
        {
            var keys = _db.SetMembers(_ids).Select(id => (RedisKey)Urn(id)).ToArray();
            return _db.StringGet(keys).Where(v => !v.IsNull).Select(Read).ToList();
        }

        public void Delete(T entity)
        {
            var id = IdOf(entity);
            _db.KeyDelete(Urn(id));
            _db.SetRemove(_ids, id);
        }

        public void DeleteAll()
        {
            _db.KeyDelete(_db.SetMembers(_ids).Select(id => (RedisKey)Urn(id)).ToArray());
            _db.KeyDelete(_ids);
        }

        public void Dispose()
        {
        }
    }

    internal class RedisSubscription : IRedisSubscription
    {
        private readonly ISubscriber _subscriber;
        private ChannelMessageQueue _queue;

        public RedisSubscription(ISubscriber subscriber)
        {
            _subscriber = subscriber;
        }

        public Action<string> OnSubscribe { get; set; }
        public Action<string> OnUnSubscribe { get; set; }
        public Action<string, string> OnMessage { get; set; }

        // Blocks, handing each message to OnMessage in turn, until the subscription is disposed.
        public void SubscribeToChannels(string channel)
        {
            _queue = _subscriber.Subscribe(RedisChannel.Literal(channel));
            OnSubscribe?.Invoke(channel);
            _queue.OnMessage(message => OnMessage(channel, message.Message));
            _queue.Completion.Wait();
        }

        public void Dispose()
        {
            if (_queue == null)
                return;
            _queue.Unsubscribe();
            OnUnSubscribe?.Invoke(_queue.Channel);
        }
    }
}
