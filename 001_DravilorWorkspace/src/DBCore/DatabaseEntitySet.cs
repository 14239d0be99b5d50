/*
 * Gives typed access to the table named after T by forwarding every call to the DatabaseBase
 * assigned through SetDatabase. Nothing is cached, so each call runs a query and returns new
 * objects. Lookups by ID and by a string value bind the value as a parameter. The int, long,
 * DateTime and bool Where overloads turn the value into invariant digits and pass them to _where,
 * which writes them into the condition text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Dravilor.Workspace.DBCore
{
    public class DatabaseEntitySet<T> : DatabaseEntitySetBase where T : EntityBase
    {
        public void Insert(T item)
        {
            _database.Insert(item);
        }

        public T? Find(string id)
        {
            // Returns null when no row has that ID; ID is the primary key, so at most one row can
            // match.
            var items = _database.QueryObjectsSQL<T>($"SELECT * FROM [{typeof(T).Name}] WHERE ID=@id", new SqliteParameter("@id", id));
            return items.FirstOrDefault();
        }

        public List<T> All()
        {
            return _database.QueryObjects<T>();
        }

        /// <summary>
        /// The condition goes straight to QueryObjects, so null or empty returns all rows.
        /// </summary>
        public List<T> Where(string where)
        {
            return _database.QueryObjects<T>(where);
        }

        public void InsertOrUpdate(T item)
        {
            _database.InsertOrUpdate(item);
        }

        public bool Update(T item)
        {
            return _database.Update(item);
        }

        public bool Delete(string id)
        {
            // True when a row was removed, false when no row had that ID.
            return _database.ExecuteSQL($"DELETE FROM [{typeof(T).Name}] WHERE [ID]=@id", new SqliteParameter("@id", id)) > 0;
        }

        public List<T> Where(string propertyName, DatabaseQueryCondition condition, string value)
        {
            // The name is checked against T's public properties, so the bracketed name is always
            // one of them. A property marked PropertyNotInDatabase passes this check but has no
            // column.
            if (typeof(T).GetProperty(propertyName) == null)
                throw new ArgumentException("Unknown entity property.", nameof(propertyName));

            string conditionString = condition switch
            {
                DatabaseQueryCondition.Equal => "=",
                DatabaseQueryCondition.Less => "<",
                DatabaseQueryCondition.LessOrEqual => "<=",
                DatabaseQueryCondition.Greater => ">",
                DatabaseQueryCondition.GreaterOrEqual => ">=",
                DatabaseQueryCondition.Like => "LIKE",
                _ => throw new ArgumentOutOfRangeException(nameof(condition))
            };

            // For T = AppUser, Where("Name", Like, "a%") runs "SELECT * FROM [AppUser] WHERE
            // [Name] LIKE @value" with "a%" bound to @value.
            return _database.QueryObjectsSQL<T>($"SELECT * FROM [{typeof(T).Name}] WHERE [{propertyName}] {conditionString} @value", new SqliteParameter("@value", value));
        }

        public List<T> Where(string propertyName, DatabaseQueryCondition condition, int value)
        {
            if (condition == DatabaseQueryCondition.Like)
            {
                throw new InvalidOperationException("The LIKE condition is only available for string operations.");
            }

            // Invariant culture keeps the text a plain SQL number such as -42, whatever the
            // current culture is.
            var text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            return _where(propertyName, condition, text);
        }

        public List<T> Where(string propertyName, DatabaseQueryCondition condition, long value)
        {
            if (condition == DatabaseQueryCondition.Like)
            {
                throw new InvalidOperationException("The LIKE condition is only available for string operations.");
            }

            var text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            return _where(propertyName, condition, text);
        }

        public List<T> Where(string propertyName, DatabaseQueryCondition condition, DateTime value)
        {
            // A DateTime is compared as ticks, which is how DatabaseValue stores it.
            return Where(propertyName, condition, value.Ticks);
        }

        public List<T> Where(string propertyName, DatabaseQueryCondition condition, bool value)
        {
            // True becomes 1 and false 0, so Where("IsAdmin", Equal, true) ends up as
            // "[IsAdmin]=1".
            return Where(propertyName, condition, value ? 1 : 0);
        }

        List<T> _where(in string propertyName, in DatabaseQueryCondition condition, in string value)
        {
            if (typeof(T).GetProperty(propertyName) == null)
                throw new ArgumentException("Unknown entity property.", nameof(propertyName));

            // Example: Where("Age", GreaterOrEqual, 18) arrives here with "18" and queries
            // "[Age]>=18". The LIKE branch is never reached from the numeric overloads, because
            // they throw first.
            if (condition == DatabaseQueryCondition.Equal)
            {
                return _database.QueryObjects<T>($"[{propertyName}]={value}");
            }
            else if (condition == DatabaseQueryCondition.Greater)
            {
                return _database.QueryObjects<T>($"[{propertyName}]>{value}");
            }
            else if (condition == DatabaseQueryCondition.GreaterOrEqual)
            {
                return _database.QueryObjects<T>($"[{propertyName}]>={value}");
            }
            else if (condition == DatabaseQueryCondition.Less)
            {
                return _database.QueryObjects<T>($"[{propertyName}]<{value}");
            }
            else if (condition == DatabaseQueryCondition.LessOrEqual)
            {
                return _database.QueryObjects<T>($"[{propertyName}]<={value}");
            }
            else if (condition == DatabaseQueryCondition.Like)
            {
                return _database.QueryObjects<T>($"[{propertyName}] LIKE {value}");
            }

            // Reached only by a condition value not named above, which is treated as equality.
            return _database.QueryObjects<T>($"[{propertyName}]={value}");
        }
    }
}
