/*
 * Declares a generic cache keyed by item id, with secondary hash indexes named by hash/value pairs
 * plus a key property name. It also publishes messages on named channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Data;

namespace alveLix.Services.Cache
{
    public interface ICacheService
    {
        T Get<T>(string id);

        IQueryable<T> GetAll<T>();
        IQueryable<T> GetAll<T>(string hash, string value, System.Linq.Expressions.Expression<Func<T, bool>> filter);
        IQueryable<T> GetAll<T>(string hash, string value);

        void Set<T>(T item);

        void Set<T>(T item, string hash, string value, string keyName);

        /// <summary>
        /// The list form pairs each hash name with the value at the same position. UserService
        /// passes two hashes, the user code and the company code, with "Id" as keyName.
        /// </summary>
        void Set<T>(T item, List<string> hash, List<string> value, string keyName);

        void SetAll<T>(List<T> listItems);

        void SetAll<T>(List<T> list, string hash, string value, string keyName);

        void SetAll<T>(List<T> list, List<string> hash, List<string> value, string keyName);

        void Delete<T>(T item);

        void DeleteAll<T>(T item);

        /// <summary>
        /// UserService treats a return of 0 as "no client received the message" and then writes to
        /// the database itself.
        /// </summary>
        long PublishMessage(string channel, Object item);

    }
}
