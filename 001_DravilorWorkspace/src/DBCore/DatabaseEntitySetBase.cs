/*
 * Holds the database a set forwards to; DatabaseBase.Init assigns it.
 */
namespace Dravilor.Workspace.DBCore
{
    public abstract class DatabaseEntitySetBase
    {
        protected DatabaseBase? _database;

        public void SetDatabase(DatabaseBase database)
        {
            _database = database;
        }
    }
}
