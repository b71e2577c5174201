using System.Data.SQLite;
using System.Net;
using System.Text;
using ObmeLor.API;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Scripting;
using PRSServices;
using Selnoto.Classes;
using Xunit;

namespace PRSServer.Tests;

public class WebTests
{
    /// <summary>
    /// Writes the rows (each SQL with its IDs as @0, @1 …) into a new SQLite file before the server
    /// starts (it lays out the other tables itself), then runs a Database engine and a Web engine on
    /// it, as the service does, and hands the test a client of the Web engine.
    /// </summary>
    private static void RunWeb(Type[] types, (string Sql, Guid[] IDs)[] rows, Action<HttpClient> test)
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prsserver-web-{Guid.NewGuid():N}")).FullName, "prs.dbs");
        new SQLiteProviderFactory(file) { Types = types }.Start();
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            foreach (var (sql, ids) in rows)
            {
                using var command = new SQLiteCommand(sql, connection);
                for (var i = 0; i < ids.Length; i++)
                    command.Parameters.AddWithValue($"@{i}", ids[i].ToString());
                command.ExecuteNonQuery();
            }
        }

        var key = $"webdb{Guid.NewGuid():N}";
        var database = new DatabaseEngine();
        database.Configure(EngineTests.CreateServer(key, ServerType.Database, new DatabaseServerProperties { FileName = file, Port = TestPorts.FreePort(), RPCPort = TestPorts.FreePort() }));
        database.Run();
        // The database's user cache is static: the users are this file's.
        CredentialsCache.Refresh(true);
        var port = TestPorts.FreePort();
        var web = new WebEngine();
        web.Configure(EngineTests.CreateServer($"web{Guid.NewGuid():N}", ServerType.Web, new WebServerProperties { Server = key, ListenPort = port }));
        web.Run();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            test(http);
        }
        finally
        {
            web.Stop();
            database.Stop();
        }
    }

    private static HttpStatusCode Post(HttpClient http, string path, string body) =>
        http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode;

    /// <summary>
    /// A file with a user, a customer and the DEFAULT style: the customer's page, which has no
    /// template row, is generated with the style and the data model's heading; the customer's table
    /// shows only after the user signs in.
    /// </summary>
    [Fact]
    public void GeneratedPageShowsTheDataModel()
    {
        var customer = Guid.NewGuid();
        RunWeb([typeof(User), typeof(Customer), typeof(WebStyle)],
        [
            ("INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@0, 'WEB', 'secret')", [Guid.NewGuid()]),
            ("INSERT INTO [Customer] ([ID], [Code], [Name]) VALUES (@0, 'CUST1', 'First Customer')", [customer]),
            ("INSERT INTO [WebStyle] ([ID], [Code], [Style]) VALUES (@0, 'DEFAULT', 'body { color: teal; }')", [Guid.NewGuid()])
        ], http =>
        {
            var page = http.GetStringAsync($"/v1/Customer/list?id={customer}").Result;
            Assert.Contains("body { color: teal; }", page);
            Assert.Contains("<h1>Customer</h1>", page);
            Assert.DoesNotContain("<table", page);

            Assert.Equal(HttpStatusCode.OK, Post(http, "/login", """{"username": "WEB", "password": "secret"}"""));
            page = http.GetStringAsync($"/v1/Customer/list?id={customer}").Result;
            Assert.Contains("<td>CUST1</td>", page);
            Assert.Contains("<td>First Customer</td>", page);
        });
    }

    /// <summary>
    /// A public document that is neither a pdf nor an image is served as a download, not as a pdf.
    /// </summary>
    [Fact]
    public void DocumentIsServedWithItsOwnType()
    {
        var document = Guid.NewGuid();
        RunWeb([typeof(User), typeof(Document)],
            [("INSERT INTO [Document] ([ID], [FileName], [Data]) VALUES (@0, 'notes.txt', X'6869')", [document])],
            http =>
            {
                var response = http.GetAsync($"/document?id={document}").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("application/octet-stream", response.Content.Headers.ContentType!.MediaType);
                Assert.Equal("hi", response.Content.ReadAsStringAsync().Result);
            });
    }

    /// <summary>
    /// A user signed in to the Web engine submits a task's form: a body without the required field
    /// is refused; a full one reaches the KanbanForm store's save (its SaveBefore script hook sees
    /// it) with the generated form data and the user's completion stamp, and the unlicensed,
    /// read-only database refuses it.
    /// </summary>
    [Fact]
    public void SubmittedFormReachesItsSave()
    {
        var (form, kanban, instance) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The store hands what it is about to save to its SaveBefore script, which keeps them.
        var saveBefore = new ScriptDocument("public class Module { public bool Execute() => false; }");
        Assert.True(saveBefore.Compile());
        var scriptKey = $"{CoreUtils.EntityName(typeof(KanbanForm))} {ScriptType.SaveBefore}";
        RunWeb([typeof(User), typeof(DigitalForm), typeof(DigitalFormVariable), typeof(Kanban), typeof(KanbanForm)],
        [
            ("INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@0, 'WEBUSER', 'secret')", [Guid.NewGuid()]),
            ("INSERT INTO [DigitalForm] ([ID], [Code]) VALUES (@0, 'SAFETY')", [form]),
            ("INSERT INTO [DigitalFormVariable] ([ID], [Form.ID], [Code], [Required]) VALUES (@0, @1, 'HAZARD', '1')", [Guid.NewGuid(), form]),
            ("INSERT INTO [DigitalFormVariable] ([ID], [Form.ID], [Code]) VALUES (@0, @1, 'NOTES')", [Guid.NewGuid(), form]),
            ("INSERT INTO [Kanban] ([ID], [Number]) VALUES (@0, 1)", [kanban]),
            ("INSERT INTO [KanbanForm] ([ID], [Form.ID], [Parent.ID]) VALUES (@0, @1, @2)", [instance, form, kanban])
        ], http =>
        {
            DbFactory.LoadedScripts[scriptKey] = saveBefore;
            Assert.Equal(HttpStatusCode.OK, Post(http, "/login", """{"username": "WEBUSER", "password": "secret"}"""));

            Assert.Equal(HttpStatusCode.BadRequest, Post(http, $"/form_submission/KanbanForm?id={instance}", """{"NOTES": "Taped down"}"""));
            Assert.Null(saveBefore.GetValue("KanbanForms"));

            Assert.Equal(HttpStatusCode.InternalServerError, Post(http, $"/form_submission/KanbanForm?id={instance}", """{"HAZARD": "Loose cable", "NOTES": "Taped down"}"""));
            var saved = Assert.Single((IEnumerable<KanbanForm>)saveBefore.GetValue("KanbanForms")!);
            Assert.Equal(instance, saved.ID);
            Assert.Equal("""{"HAZARD":"Loose cable","NOTES":"Taped down"}""", saved.FormData);
            Assert.Equal("WEBUSER", saved.FormCompletedBy.UserID);
            Assert.NotEqual(DateTime.MinValue, saved.FormCompleted);
        });
    }
}
