/*
 * Keeps every row of T's table in an in-memory dictionary keyed by ID, loaded on the first call
 * that takes the lock, and writes every change through to the database. All members except Where
 * share one lock, so the cache and the database change together. Find and All return the cached
 * instances themselves, so editing one changes the cache but not the database until Update or
 * InsertOrUpdate is called.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Dravilor.Workspace.DBCore
{
    public class DatabaseEntitySetCached<T> : DatabaseEntitySetBase where T : EntityBase
    {
        Dictionary<string, T>? _cache;
        /// <summary>
        /// Called only while _lockObj is held. It fills a local dictionary and assigns it to _cache
        /// only when the dictionary is complete.
        /// </summary>
        void checkCache()
        {
            if (_cache == null)
            {
                var cache = new Dictionary<string, T>();
                var items = _database.QueryObjects<T>();
                foreach (var item in items)
                    cache.Add(item.ID, item);
                _cache = cache;
            }
        }
        object _lockObj = new object();
        public void Insert(T item)
        {
            lock (_lockObj)
            {
                checkCache();
                // A duplicate ID throws here, before anything is written to the database.
                _cache.Add(item.ID, item);
                _database.Insert(item);
            }
        }
        public T? Find(string id)
        {
            lock (_lockObj)
            {
                checkCache();
                if (_cache.ContainsKey(id))
                {
                    return _cache[id];
                }
                else return default;
            }
        }
        public List<T> All()
        {
            lock (_lockObj)
            {
                checkCache();
                return _cache.Values.ToList();
            }
        }
        public List<T> Where(string where)
        {
            // Skips both the cache and the lock, so the results are new objects, not the cached
            // ones.
            return _database.QueryObjects<T>(where);
        }
        public void InsertOrUpdate(T item)
        {
            lock (_lockObj)
            {
                checkCache();
                if (_cache.ContainsKey(item.ID))
                {
                    _cache[item.ID] = item;
                }
                else
                {
                    _cache.Add(item.ID, item);
                }
                _database.InsertOrUpdate(item);
            }
        }
        public bool Update(T item)
        {
            lock(_lockObj)
            {
                checkCache();
                var updated = _database.Update(item);
                // The cache changes only when a row matched, so an unknown ID adds nothing to it.
                if (updated)
                    _cache[item.ID] = item;
                return updated;
            }
        }
        public bool Delete(string id)
        {
            lock (_lockObj)
            {
                checkCache();
                if (_cache.ContainsKey(id))
                {
                    _cache.Remove(id);
                }
                return _database.ExecuteSQL($"DELETE FROM [{typeof(T).Name}] WHERE [ID]=@id", new SqliteParameter("@id", id)) > 0;
            }
        }
    }
}
