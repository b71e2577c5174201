/*
 * Write-side accessor whose constructor opens its connection while holding a static lock shared by
 * all write accessors, waiting up to one minute for it. Transactions come from BeginTransaction on
 * the opened connection.
 */
using System;
using System.Data.SQLite;
using System.Threading;

namespace ObmeLor.Database.SQLite;

internal class SQLiteWriteAccessor: SQLiteAccessor
{
    private static readonly object writelock = new();

    public SQLiteWriteAccessor(string url)
    {
        if (Monitor.TryEnter(writelock, new TimeSpan(0, 1, 0)))
        {
            try
            {
                Setup(url);
            }
            catch (Exception exception)
            {
                throw new Exception(
                    $"Exception while acquiring write lock! {nConnections} connections open.",
                    exception);
            }
            finally
            {
                Monitor.Exit(writelock);
            }
        }


        // Connection stays null only when TryEnter timed out, since a failing Setup already threw
        // above.
        if (Connection is null)
        {
            throw new Exception($"Timeout while aqcuiring write lock! {nConnections} connections open.");
        }
    }

    public SQLiteTransaction BeginTransaction()
    {
        return Connection.BeginTransaction();
    }
}
