/*
 * Overrides GetConnectionString so the inherited SQL client uses the connection string given to
 * the constructor or assigned afterwards.
 */
using ObmeLor.Integration.Logikal;

namespace PrivaTor
{
    public class AWSClient : MicrosoftSQLClient
    {
        public string ConnectionString { get; set; }

        public AWSClient(string connectionString)
        {
            ConnectionString = connectionString;
        }

        protected override string GetConnectionString() => ConnectionString;
    }
}
