using System.Data.SQLite;
using System.Net;
using ObmeLor.Core;
using ObmeLor.Database.SQLite;
using PRSServices;
using Selnoto.Classes;
using Xunit;

namespace PRSServer.Tests;

public class WebTests
{
    private static Server CreateServer(string key, ServerType type, ServerProperties properties) =>
        new ServerSettings { Type = type, Properties = Serialization.Serialize(properties) }.CreateServer(key);

    /// <summary>
    /// A Web engine on a Database engine whose file holds a user, a customer and the DEFAULT style:
    /// the customer's page, which has no template row, is generated with the style and the data
    /// model's heading; the customer's table shows only after the user signs in.
    /// </summary>
    [Fact]
    public void GeneratedPageShowsTheDataModel()
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prsserver-web-{Guid.NewGuid():N}")).FullName, "prs.dbs");
        // The rows go into the file before the server starts; it lays out the other tables itself.
        new SQLiteProviderFactory(file) { Types = [typeof(User), typeof(Customer), typeof(WebStyle)] }.Start();
        var customer = Guid.NewGuid();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            foreach (var sql in new[]
            {
                "INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@id, 'WEB', 'secret')",
                "INSERT INTO [Customer] ([ID], [Code], [Name]) VALUES (@id, 'CUST1', 'First Customer')",
                "INSERT INTO [WebStyle] ([ID], [Code], [Style]) VALUES (@id, 'DEFAULT', 'body { color: teal; }')"
            })
            {
                using var command = new SQLiteCommand(sql, connection);
                command.Parameters.AddWithValue("@id", (sql.Contains("Customer") ? customer : Guid.NewGuid()).ToString());
                command.ExecuteNonQuery();
            }
        }

        var key = $"webdb{Guid.NewGuid():N}";
        var database = new DatabaseEngine();
        database.Configure(CreateServer(key, ServerType.Database, new DatabaseServerProperties { FileName = file, Port = TestPorts.FreePort(), RPCPort = TestPorts.FreePort() }));
        database.Run();
        var port = TestPorts.FreePort();
        var web = new WebEngine();
        web.Configure(CreateServer($"web{Guid.NewGuid():N}", ServerType.Web, new WebServerProperties { Server = key, ListenPort = port }));
        web.Run();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var page = http.GetStringAsync($"/v1/Customer/list?id={customer}").Result;
            Assert.Contains("body { color: teal; }", page);
            Assert.Contains("<h1>Customer</h1>", page);
            Assert.DoesNotContain("<table", page);

            var login = http.PostAsync("/login", new StringContent("{\"username\": \"WEB\", \"password\": \"secret\"}")).Result;
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            page = http.GetStringAsync($"/v1/Customer/list?id={customer}").Result;
            Assert.Contains("<td>CUST1</td>", page);
            Assert.Contains("<td>First Customer</td>", page);
        }
        finally
        {
            web.Stop();
            database.Stop();
        }
    }
}
