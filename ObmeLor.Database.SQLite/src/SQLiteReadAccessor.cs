/*
 * The constructor opens the connection at once, without taking a lock.
 */
namespace ObmeLor.Database.SQLite;

internal class SQLiteReadAccessor: SQLiteAccessor
{
    public SQLiteReadAccessor(string url)
    {
        Setup(url);
    }
}
