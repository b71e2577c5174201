using System;
using System.Data;
using Microsoft.Data.SqlClient;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// A read-only connection to an outside Microsoft SQL Server database, such as an estimating
    /// package's. Subclasses say where it is; rows are read back through the typed getters.
    /// </summary>
    public abstract class MicrosoftSQLClient : IDisposable
    {
        private SqlConnection? _connection;

        public bool IsConnected => _connection?.State == ConnectionState.Open;

        protected abstract string GetConnectionString();

        /// <summary>
        /// Opens the connection once; a failure is logged and leaves the client disconnected.
        /// </summary>
        public bool Connect()
        {
            if (IsConnected)
                return true;
            try
            {
                _connection?.Dispose();
                _connection = new SqlConnection(GetConnectionString());
                _connection.Open();
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"Unable to connect to SQL Server: {ex.Message}");
                _connection?.Dispose();
                _connection = null;
            }
            return IsConnected;
        }

        /// <summary>
        /// Runs <paramref name="sql"/> into a table named <paramref name="tableName"/>. With no
        /// connection the table comes back empty; an error in the SQL itself throws.
        /// </summary>
        public DataTable Query(string sql, string tableName)
        {
            var table = new DataTable(tableName);
            if (!Connect())
                return table;
            using var command = new SqlCommand(sql, _connection);
            using var adapter = new SqlDataAdapter(command);
            adapter.Fill(table);
            return table;
        }

        protected static int GetInteger(DataRow row, string column, int defaultValue) =>
            row.Table.Columns.Contains(column) && row[column] is not DBNull ? Convert.ToInt32(row[column]) : defaultValue;

        protected static double GetDouble(DataRow row, string column, double defaultValue) =>
            row.Table.Columns.Contains(column) && row[column] is not DBNull ? Convert.ToDouble(row[column]) : defaultValue;

        protected static string GetString(DataRow row, string column, string defaultValue) =>
            row.Table.Columns.Contains(column) && row[column] is not DBNull ? Convert.ToString(row[column]) ?? defaultValue : defaultValue;

        protected static byte[] GetBinary(DataRow row, string column) =>
            row.Table.Columns.Contains(column) && row[column] is byte[] data ? data : Array.Empty<byte>();

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }
    }
}
