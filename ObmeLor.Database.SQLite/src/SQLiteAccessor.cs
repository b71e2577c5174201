/*
 * Base for classes that each own one SQLite connection: a subclass calls Setup with a data source,
 * commands then come from CreateCommand, and Dispose closes the connection. A static counter
 * shared by every subclass rises on each Setup and falls on each Dispose.
 */
using System;
using System.Data.SQLite;

namespace ObmeLor.Database.SQLite;

internal abstract class SQLiteAccessor: IDisposable
{
    protected static int nConnections = 0;

    public SQLiteConnection Connection { get; private set; }

    public void Dispose()
    {
        Connection?.Close();
        nConnections--;
    }

    public SQLiteCommand CreateCommand()
    {
        return new SQLiteCommand(Connection);
    }
    
    protected void Setup(string url)
    {
        var connectionString = new SQLiteConnectionStringBuilder
        {
            DataSource = url,
            Version = 3,
            DateTimeFormat = SQLiteDateFormats.Ticks,
            JournalMode = SQLiteJournalModeEnum.Wal
        }.ToString();
        Connection = new SQLiteConnection(connectionString);
        // Two minutes is 120000 ms that a statement waits on a locked database before the call
        // fails.
        Connection.BusyTimeout = Convert.ToInt32(TimeSpan.FromMinutes(2).TotalMilliseconds);
        Connection.Open();
        Connection.SetLimitOption(SQLiteLimitOpsEnum.SQLITE_LIMIT_VARIABLE_NUMBER, 10000);
        nConnections++;
    }    
}
