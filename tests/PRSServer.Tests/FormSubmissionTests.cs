using System.Data.SQLite;
using System.Net;
using System.Text;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Scripting;
using PRSServices;
using Selnoto.Classes;
using Xunit;

namespace PRSServer.Tests;

public class FormSubmissionTests
{
    private static Server CreateServer(string key, ServerType type, ServerProperties properties) =>
        new ServerSettings { Type = type, Properties = Serialization.Serialize(properties) }.CreateServer(key);

    /// <summary>
    /// A user signed in to the Web engine submits a task's form: a body without the required field
    /// is refused; a full one reaches the KanbanForm store's save (its SaveBefore script hook sees
    /// it) with the generated form data and the user's completion stamp, and the unlicensed,
    /// read-only database refuses it.
    /// </summary>
    [Fact]
    public void SubmittedFormReachesItsSave()
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"prsserver-forms-{Guid.NewGuid():N}")).FullName, "prs.dbs");
        new SQLiteProviderFactory(file) { Types = [typeof(User), typeof(DigitalForm), typeof(DigitalFormVariable), typeof(Kanban), typeof(KanbanForm)] }.Start();
        var (form, kanban, instance) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using (var connection = new SQLiteConnection($"Data Source={file}"))
        {
            connection.Open();
            foreach (var (sql, ids) in new (string, Guid[])[]
            {
                ("INSERT INTO [User] ([ID], [UserID], [Password]) VALUES (@0, 'WEBUSER', 'secret')", [Guid.NewGuid()]),
                ("INSERT INTO [DigitalForm] ([ID], [Code]) VALUES (@0, 'SAFETY')", [form]),
                ("INSERT INTO [DigitalFormVariable] ([ID], [Form.ID], [Code], [Required]) VALUES (@0, @1, 'HAZARD', '1')", [Guid.NewGuid(), form]),
                ("INSERT INTO [DigitalFormVariable] ([ID], [Form.ID], [Code]) VALUES (@0, @1, 'NOTES')", [Guid.NewGuid(), form]),
                ("INSERT INTO [Kanban] ([ID], [Number]) VALUES (@0, 1)", [kanban]),
                ("INSERT INTO [KanbanForm] ([ID], [Form.ID], [Parent.ID]) VALUES (@0, @1, @2)", [instance, form, kanban])
            })
            {
                using var command = new SQLiteCommand(sql, connection);
                for (var i = 0; i < ids.Length; i++)
                    command.Parameters.AddWithValue($"@{i}", ids[i].ToString());
                command.ExecuteNonQuery();
            }
        }

        var databaseKey = $"formdb{Guid.NewGuid():N}";
        var database = new DatabaseEngine();
        database.Configure(CreateServer(databaseKey, ServerType.Database, new DatabaseServerProperties { FileName = file, Port = TestPorts.FreePort(), RPCPort = TestPorts.FreePort() }));
        database.Run();
        // The store hands what it is about to save to its SaveBefore script, which keeps them.
        var saveBefore = new ScriptDocument("public class Module { public bool Execute() => false; }");
        Assert.True(saveBefore.Compile());
        DbFactory.LoadedScripts[$"{CoreUtils.EntityName(typeof(KanbanForm))} {ScriptType.SaveBefore}"] = saveBefore;

        var port = TestPorts.FreePort();
        var web = new WebEngine();
        web.Configure(CreateServer($"formweb{Guid.NewGuid():N}", ServerType.Web, new WebServerProperties { Server = databaseKey, ListenPort = port }));
        web.Run();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpStatusCode Post(string path, string body) => http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result.StatusCode;
            Assert.Equal(HttpStatusCode.OK, Post("/login", """{"username": "WEBUSER", "password": "secret"}"""));

            Assert.Equal(HttpStatusCode.BadRequest, Post($"/form_submission/KanbanForm?id={instance}", """{"NOTES": "Taped down"}"""));
            Assert.Null(saveBefore.GetValue("KanbanForms"));

            Assert.Equal(HttpStatusCode.InternalServerError, Post($"/form_submission/KanbanForm?id={instance}", """{"HAZARD": "Loose cable", "NOTES": "Taped down"}"""));
            var saved = Assert.Single((IEnumerable<KanbanForm>)saveBefore.GetValue("KanbanForms")!);
            Assert.Equal(instance, saved.ID);
            Assert.Equal("""{"HAZARD":"Loose cable","NOTES":"Taped down"}""", saved.FormData);
            Assert.Equal("WEBUSER", saved.FormCompletedBy.UserID);
            Assert.NotEqual(DateTime.MinValue, saved.FormCompleted);
        }
        finally
        {
            web.Stop();
            database.Stop();
        }
    }
}
