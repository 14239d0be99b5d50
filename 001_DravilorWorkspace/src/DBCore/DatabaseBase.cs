/*
 * Maps entity classes onto SQLite tables by reflection and runs every statement on its own
 * short-lived connection. A derived database exposes entity-set properties. When the database file
 * is new, Init creates a table for each set's entity type and runs Seed. In every case Init gives
 * each set a reference back to this object, so the sets can call Insert, Update, QueryObjects and
 * the SQL helpers here. DatabaseValue converts values on the way in (DateTime to ticks, bool to 1
 * or 0, enum to int), and DeserializeFromDatarow reverses those conversions on the way out.
 * Properties marked PropertyNotInDatabase are skipped by table creation, reads and writes alike.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using PropertyInfo = System.Reflection.PropertyInfo;

namespace Dravilor.Workspace.DBCore
{
    /// <summary>
    /// Seed runs only once, right after the tables of a new database file have been created.
    /// </summary>
    public abstract class DatabaseBase
    {
        public abstract void Seed();

        public string ConnectionString { get; private set; } = "";

        /// <summary>
        /// Init runs from the base constructor. Derived field initializers have already run by
        /// then, so entity sets assigned there are found; the derived constructor body has not run
        /// yet.
        /// </summary>
        public DatabaseBase(string databaseFilePath)
        {
            Init(databaseFilePath);
        }

        // SQLite (Open)
        public DataTable QuerySQL(string sql, params SqliteParameter[] parameters)
        {
            // Each call opens and disposes its own connection. DataTable.Load reads every row into
            // memory before the reader closes, so the returned table stays usable afterwards.
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (var queryCommand = connection.CreateCommand())
                {
                    queryCommand.CommandText = sql;
                    queryCommand.Parameters.AddRange(parameters);
                    var table = new DataTable();
                    using (var dataReader = queryCommand.ExecuteReader())
                    {
                        table.Load(dataReader);
                        return table;
                    }
                }
            }
        }

        // SQLite (Open)
        public int ExecuteSQL(string sql, params SqliteParameter[] parameters)
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    return command.ExecuteNonQuery();
                }
            }
            
        }




        protected virtual void Init(string databaseFilePath)
        {
            ConnectionString = $"Data Source={databaseFilePath}";
            // create the basic SQLite database and populate the tables

            bool dbExists = File.Exists(databaseFilePath);
            // Only a missing file leads to table creation and Seed. For an existing file the sets
            // are only wired up, so no table is created for an entity set added later. SQLite
            // creates the file when CreateTableForType opens its first connection.
            if (!dbExists)
            {
                Batteries_V2.Init();

                raw.SetProvider(new SQLite3Provider_e_sqlite3());
                var props = GetType().GetProperties();
                foreach ( var prop in props )
                {
                    if ( prop.PropertyType.IsSubclassOf(typeof(DatabaseEntitySetBase)) )
                    {
                        // The entity type is the set's first generic argument:
                        // DatabaseEntitySet<AppUser> gives AppUser and a table named [AppUser].
                        var entityType = prop.PropertyType.GenericTypeArguments[0];
                        CreateTableForType(entityType);

                        var databaseEntitySetBase = prop.GetValue(this) as DatabaseEntitySetBase;
                        if (databaseEntitySetBase != null)
                        {
                            databaseEntitySetBase.SetDatabase(this);
                        }
                        else
                        {
                            // For a new database, a set property left null stops initialization;
                            // the existing-file branch below skips such a property silently.
                            throw new Exception("entity set property not instanciated.");
                        }

                    }
                }
                // Seed runs after every table exists and every set is wired, so it can insert
                // through the sets.
                Seed();
            }
            else
            {
                var props = GetType().GetProperties();
                foreach (var prop in props)
                {
                    if (prop.PropertyType.IsSubclassOf(typeof(DatabaseEntitySetBase)))
                    {                        
                        var databaseEntitySetBase = prop.GetValue(this) as DatabaseEntitySetBase;
                        if (databaseEntitySetBase != null)
                        {
                            databaseEntitySetBase.SetDatabase(this);
                        }
                    }
                }                
            }
        }


        // SQLite (Open)
        public DataTable QuerySQL(string sql)
        {
            // A call that passes only an SQL string binds to this overload rather than the params
            // one. QueryObjects and QueryObjectsSQL(string) therefore get failures wrapped in an
            // exception that keeps the original as InnerException.
            try
            {
                using var cn = new SqliteConnection(ConnectionString);
                cn.Open();
                using var qcmd = new SqliteCommand(sql, cn);
                var table = new DataTable();
                using var dr = qcmd.ExecuteReader();
                table.Load(dr);
                cn.Close();
                return table;
            }
            catch (Exception ex)
            {
                throw new Exception("Database Interface Error.", ex);
            }
        }

        // SQLite (Open)
        public int ExecuteSQL(string sql)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                var x = command.ExecuteNonQuery();
                connection.Close();
                return x;
            }
            catch (Exception ex)
            {
                throw new Exception("Database Interface Error.", ex);
            }
        }

        public List<T> QueryObjectsSQL<T>(string sql, params SqliteParameter[] parameters) where T: EntityBase
        {
            var dt = QuerySQL(sql, parameters);
            // Values are bound as parameters, not written into the SQL text, and each row becomes
            // a new T.
            var ret = dt.Rows.Cast<DataRow>().Select(DeserializeFromDatarow<T>).ToList();
            return ret;
        }

        /// <summary>
        /// Builds one CREATE TABLE IF NOT EXISTS statement, so an existing table is left as it is,
        /// with no columns added or changed. Example: a type named Sample whose stored properties
        /// are a string ID marked PropertyIsPrimaryKey and a bool IsAdmin gives "CREATE TABLE IF
        /// NOT EXISTS [Sample] ([ID] TEXT PRIMARY KEY,[IsAdmin] INTEGER);". Columns follow
        /// GetProperties order.
        /// </summary>
        public void CreateTableForType(Type type)
        {
            // HACK this should be a prepared statement, but then it wont take parameters for table and column names
            var qscript = new StringBuilder();

            // SQLite (Open)
            qscript.Append($"CREATE TABLE IF NOT EXISTS [{type.Name}] (");
            // This flag decides whether a comma goes before the column, so a skipped property
            // never leaves a stray comma.
            bool first = true;
            var props = type.GetProperties();
            foreach (var prop in props)
            {
                // Marked properties get no column. Any type not matched below, such as string or a
                // nullable int, is declared TEXT.
                var propNotInDatabaseAttr = prop.GetCustomAttribute<PropertyNotInDatabaseAttribute>(true);
                if (propNotInDatabaseAttr == null)
                {
                    // any property that can be POCO'd
                    string propSqlliteType = "TEXT";
                    // for dates, use ticks, boolean as INT, etc
                    if (prop.PropertyType.IsEnum || prop.PropertyType == typeof(int) || prop.PropertyType == typeof(long) || prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(bool) )
                    {
                        // Enums, DateTime and bool use INTEGER because DatabaseValue writes them
                        // as an int, as ticks and as 1 or 0.
                        propSqlliteType = "INTEGER";
                    }
                    else if (prop.PropertyType == typeof(float) || prop.PropertyType == typeof(double))
                    {
                        propSqlliteType = "REAL";
                    }
                    else if (prop.PropertyType == typeof(byte[]))
                    {
                        propSqlliteType = "BLOB";
                    }
                    
                    var propIsPrimaryKeyAttr = prop.GetCustomAttribute<PropertyIsPrimaryKeyAttribute>(true);
                    if (propIsPrimaryKeyAttr != null)
                        propSqlliteType += " PRIMARY KEY";
                    if (first)
                    {
                        qscript.Append($"[{prop.Name}] {propSqlliteType}");
                    }
                    else
                    {
                        qscript.Append($",[{prop.Name}] {propSqlliteType}");
                    }
                    first = false;
                }
            }
            qscript.Append(");");

            ExecuteSQL(qscript.ToString());
        }

        public T DeserializeFromDatarow<T>(DataRow row) where T : EntityBase
        {
            // T needs a public parameterless constructor; the ID that EntityBase initializes is
            // then overwritten from the row.
            var ret = Activator.CreateInstance<T>();
            var props = ret.GetType().GetProperties();
            foreach (var prop in props)
            {
                var propNotInDatabaseAttr = prop.GetCustomAttribute<PropertyNotInDatabaseAttribute>(true);
                if (propNotInDatabaseAttr == null)
                {
                    // any pocoable types
                    var val = row[prop.Name];
                    // Each stored property needs a column of the same name, or the row indexer
                    // throws. SQLite returns INTEGER values as long and REAL values as double, so
                    // they are unboxed to those types first and then narrowed. A NULL in such a
                    // column fails the cast, while string and byte[] turn NULL into null.
                    if (prop.PropertyType.IsEnum)
                    {
                        prop.SetValue(ret, (int)((long)val));
                    }
                    else if (prop.PropertyType == typeof(int))
                    {
                        prop.SetValue(ret, (int)(long)val);
                    }
                    else if (prop.PropertyType == typeof(long))
                    {
                        prop.SetValue(ret, (long)val);
                    }
                    else if (prop.PropertyType == typeof(DateTime))
                    {
                        // Ticks written by DatabaseValue come back as a DateTime with Kind
                        // Unspecified, whatever Kind the stored value had.
                        prop.SetValue(ret, new DateTime((long)val));
                    }
                    else if (prop.PropertyType == typeof(bool))
                    {
                        // Any positive value reads as true; 0 or a negative value reads as false.
                        prop.SetValue(ret, (((long)val) > 0));
                    }
                    else if (prop.PropertyType == typeof(double))
                    {
                        prop.SetValue(ret, (double)val);
                    }
                    else if (prop.PropertyType == typeof(float))
                    {
                        prop.SetValue(ret, (float)((double)val));
                    }
                    else if (prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(ret, (val as string));
                    }
                    else if (prop.PropertyType == typeof(byte[]))
                    {
                        prop.SetValue(ret, val == DBNull.Value ? null : (byte[])val);
                    }
                }
            }
            // Properties of types not listed above keep the value their constructor gave them.
            return ret;
        }

        public bool Update<T>(T item) where T : EntityBase
        {
            var type = typeof(T);
            // SQLite (Open)
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    var props = type.GetProperties().Where(p => p.GetCustomAttribute<PropertyNotInDatabaseAttribute>(true) == null).ToArray();
                    // Produces, for example, "UPDATE [Sample] SET [ID]=@p0,[IsAdmin]=@p1 WHERE
                    // ID=@id", with one numbered parameter per stored property, ID included.
                    cmd.CommandText = "UPDATE [" + type.Name + "] SET " + string.Join(",", props.Select((p, i) => $"[{p.Name}]=@p{i}")) + " WHERE ID=@id";
                    for (int i = 0; i < props.Length; i++)
                        cmd.Parameters.AddWithValue($"@p{i}", DatabaseValue(props[i].GetValue(item)));
                    cmd.Parameters.AddWithValue("@id", item.ID);
                    var ret = cmd.ExecuteNonQuery();
                    // True only if a row with item.ID existed; InsertOrUpdate relies on this to
                    // decide whether to insert.
                    return ret > 0;
                }
            }
        }

        public void Insert<T>(T item) where T : EntityBase
        {
            var type = typeof(T);
            // SQLite (Open)
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    var props = type.GetProperties().Where(p => p.GetCustomAttribute<PropertyNotInDatabaseAttribute>(true) == null).ToArray();
                    // The column list and the @p placeholders come from the same props array, so
                    // position i in each refers to the same property.
                    cmd.CommandText = "INSERT INTO [" + type.Name + "] (" + string.Join(",", props.Select(p => $"[{p.Name}]")) + ") VALUES (" + string.Join(",", props.Select((p, i) => $"@p{i}")) + ")";
                    for (int i = 0; i < props.Length; i++)
                        cmd.Parameters.AddWithValue($"@p{i}", DatabaseValue(props[i].GetValue(item)));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Converts values to what the columns from CreateTableForType hold and
        /// DeserializeFromDatarow reads back. Null becomes DBNull.Value so the parameter binds SQL
        /// NULL, a DateTime becomes its ticks, a bool 1 or 0, and an enum its int value; everything
        /// else passes through unchanged.
        /// </summary>
        private static object DatabaseValue(object? value) => value switch
        {
            null => DBNull.Value,
            DateTime dt => dt.Ticks,
            bool b => b ? 1 : 0,
            Enum e => Convert.ToInt32(e),
            _ => value
        };

        public void InsertOrUpdate<T>(T item) where T : EntityBase
        {
            // An update that matches no row falls back to an insert; the two statements run on
            // separate connections.
            if (!Update(item))
                Insert(item);
        }

        public List<T> QueryObjects<T>(string? where = null) where T : EntityBase
        {
            string sel = $"SELECT * FROM [{typeof(T).Name}]";
            if (!string.IsNullOrEmpty(where))
            {
                // The condition is appended after WHERE exactly as given, so it must already be
                // valid SQL for this table; null or empty returns every row.
                sel += $" WHERE {where}";
            }
            var query = QuerySQL(sel);
            var items = new List<T>();
            foreach (DataRow query_row in query.Rows)
                items.Add(DeserializeFromDatarow<T>(query_row));
            return items;
        }

        public List<T> QueryObjectsSQL<T>(string sql) where T : EntityBase
        {
            var query = QuerySQL(sql);
            var items = new List<T>();
            foreach (DataRow query_row in query.Rows)
                items.Add(DeserializeFromDatarow<T>(query_row));
            return items;
        }
    }
}
