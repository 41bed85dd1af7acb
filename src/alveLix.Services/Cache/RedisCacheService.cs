using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json;
using ServiceStack.Redis;

namespace alveLix.Services.Cache
{
    /// <summary>
    /// Cache over Redis (setting RedisUri): entities stored by Id, hashes mapping an entity id to a lookup value, and a channel per kind of write.
    /// </summary>
    public class RedisCacheService : ICacheService
    {
        private readonly PooledRedisClientManager _redisFactory;

        /// <summary>
        /// Creates the cache over the Redis server named by the setting RedisUri.
        /// </summary>
        public RedisCacheService()
        {
            // One pooled manager for the service. Each method takes its own client from the pool
            // and disposes it when its using block ends.
            _redisFactory = new PooledRedisClientManager(new string[] { ConfigurationManager.AppSettings["RedisUri"] });
        }

        /// <summary>
        /// Gets the cached item of type T with the given id, or null.
        /// </summary>
        public T Get<T>(string id)
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                return client.GetById(id);
            }
        }

        /// <summary>
        /// Gets all cached items of type T.
        /// </summary>
        public IQueryable<T> GetAll<T>()
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                // Every cached item of type T is loaded here. Queries on the result run in memory,
                // so StringComparison overloads work on it.
                return client.GetAll().AsQueryable();
            }
        }

        /// <summary>
        /// Gets the cached items of type T whose value in the hash equals value and that pass the filter.
        /// </summary>
        public IQueryable<T> GetAll<T>(string hash, string value, Expression<Func<T, bool>> filter)
        {
            // The filter runs in memory, after the hash lookup has already loaded the matching
            // items.
            return GetAll<T>(hash, value).Where(filter);
        }

        /// <summary>
        /// Gets the cached items of type T whose value in the hash equals value.
        /// </summary>
        public IQueryable<T> GetAll<T>(string hash, string value)
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                // ToList runs the lookup while the clients are still open; a deferred query would
                // run after they are disposed. Hash entries whose item is gone (GetById gives
                // null) are dropped.
                return redis.GetAllEntriesFromHash(hash).Where(e => e.Value == value)
                            .Select(e => client.GetById(e.Key)).Where(item => item != null).ToList().AsQueryable();
            }
        }

        /// <summary>
        /// Caches the item under its Id.
        /// </summary>
        public void Set<T>(T item)
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                client.Store(item);
            }
        }

        /// <summary>
        /// Caches the item and records its key property against value in the hash.
        /// </summary>
        public void Set<T>(T item, string hash, string value, string keyName)
        {
            Set(item, new List<string> { hash }, new List<string> { value }, keyName);
        }

        /// <summary>
        /// Caches the item and records its key property against each value in the matching hash.
        /// </summary>
        public void Set<T>(T item, List<string> hash, List<string> value, string keyName)
        {
            // The item is stored before its key is read by reflection. keyName must name a public
            // instance property of T; otherwise GetProperty gives null and the call throws after
            // the item is already stored.
            Set(item);
            var key = Convert.ToString(typeof(T).GetProperty(keyName).GetValue(item, null));
            using (var redis = _redisFactory.GetClient())
            {
                // hash and value are paired by index and value needs at least as many entries as
                // hash. Example: hash [a, b] with value [x, y] records key→x in a and key→y in b.
                for (int i = 0; i < hash.Count; i++)
                    redis.SetEntryInHash(hash[i], key, value[i]);
            }
        }

        /// <summary>
        /// Caches each item under its Id.
        /// </summary>
        public void SetAll<T>(List<T> listItems)
        {
            // Each item takes its own client, so n items cost n separate round trips.
            listItems.ForEach(item => Set(item));
        }

        /// <summary>
        /// Caches each item and records its key property against value in the hash.
        /// </summary>
        public void SetAll<T>(List<T> list, string hash, string value, string keyName)
        {
            list.ForEach(item => Set(item, hash, value, keyName));
        }

        /// <summary>
        /// Caches each item and records its key property against each value in the matching hash.
        /// </summary>
        public void SetAll<T>(List<T> list, List<string> hash, List<string> value, string keyName)
        {
            list.ForEach(item => Set(item, hash, value, keyName));
        }

        /// <summary>
        /// Removes the item from the cache.
        /// </summary>
        public void Delete<T>(T item)
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                client.Delete(item);
            }
        }

        /// <summary>
        /// Removes every cached item of the item's type.
        /// </summary>
        public void DeleteAll<T>(T item)
        {
            using (var redis = _redisFactory.GetClient())
            using (var client = redis.As<T>())
            {
                client.DeleteAll();
            }
        }

        /// <summary>
        /// Publishes the item as JSON on the channel; returns the number of subscribers that received it.
        /// </summary>
        public long PublishMessage(string channel, Object item)
        {
            using (var redis = _redisFactory.GetClient())
            {
                // Ignoring reference loops lets an object graph with cycles serialize instead of
                // throwing.
                return redis.PublishMessage(channel, JsonConvert.SerializeObject(item, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            }
        }
    }
}
