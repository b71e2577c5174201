/*
 * Serves a web front end over the database client through GenHTTP. HandleAsync sends GET/HEAD and
 * POST requests by their first path segment to handlers for login, 2FA, entity saves, form
 * submissions, document downloads and Razor-rendered pages. A static Sessions dictionary, keyed by
 * the SessionID cookie, ties requests to a User. Login creates the entry, 2FA can mark it valid,
 * and GET responses renew the cookie. Pages come from stored WebTemplate records, or a page
 * generated per data model. They are compiled by one static RazorEngine service, cached by
 * "DataModel/Slug", and rendered against a WebModel built from the request. Entity names in URLs
 * are resolved by reflection to persistent, remotable types, and the generic handlers are invoked
 * through MakeGenericMethod.
 */
using Selnoto.Classes;
using GenHTTP.Api.Content;
using GenHTTP.Api.Protocol;
using GenHTTP.Api.Routing;
using GenHTTP.Modules.IO;
using GenHTTP.Modules.IO.Streaming;
using GenHTTP.Modules.Practices;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;

using PRSServices;

using RazorEngine.Compilation.ReferenceResolver;
using RazorEngine.Configuration;
using RazorEngine.Templating;

using System.Linq.Expressions;
using System.Reflection;

using RequestMethod = GenHTTP.Api.Protocol.RequestMethod;

namespace PRSServer
{
    public class WebHandler : Handler<WebHandlerProperties>
    {
        public int MaxFileSize { get; set; }
        /// <summary>
        /// Expiry passed to every SessionID cookie this handler issues, both at login and when
        /// HandleGet renews an existing session.
        /// </summary>
        public ulong LoginExpiry; 

        /// <summary>
        /// Copies the configured limits, then precompiles every stored template so first requests
        /// skip compilation. This is skipped when CoreUtils.GetVersion returns the literal "???".
        /// In that case templates compile lazily in RunTemplate instead.
        /// </summary>
        public override void Init(WebHandlerProperties properties)
        {
            MaxFileSize = properties.MaxFileSize;
            LoginExpiry = properties.LoginExpiry;
            if (CoreUtils.GetVersion() != "???") CompileAllTemplates();
        }

        /// <summary>
        /// Queries only the ID column of every T row with no filter and takes the first. With no
        /// rows, FirstOrDefault yields Guid.Empty, and the model is loaded with a filter on that
        /// value. Progress is logged before and after.
        /// </summary>
        private void RunTestDataModel<T>() where T : Entity, IRemotable, IPersistent, new()
        {
            Logger.Send(LogType.Information, "", $"Started '{typeof(T).Name}'");

            #region Get random ID for the entity

            var columns = Columns.None<T>();
            columns.Add(x => x.ID);

            var id = Client.Query<T>(null, columns)
                .ExtractValues<Guid>("ID")
                .FirstOrDefault();

            Logger.Send(LogType.Information, "", $"Using id '{id}'");

            #endregion

            new AutoDataModel<T>(Filter<T>.Where(x => x.ID).IsEqualTo(id)).LoadModel(null, (Dictionary<string, IQueryDef>?)null);

            Logger.Send(LogType.Information, "", $"Finished '{typeof(T).Name}'");
        }

        /// <summary>
        /// Guid.Parse throws when "id" is absent or malformed. HandleAsync catches that and answers
        /// 500. The queried document is not put into the response, which is always an empty default
        /// reply.
        /// </summary>
        private IResponseBuilder HandleTest(IRequest request)
        {
            Logger.Send(LogType.Information, "", "Starting tests");

            Guid guid = Guid.Parse(request.Query["id"]);
            var doc = new Client<Document>().Query(Filter<Document>.Where(x => x.ID).IsEqualTo(guid), Columns.None<Document>().Add(x => x.Data)).Rows[0].ToObject<Document>();
            return request.Respond();
        }

        #region Security

        /// <summary>
        /// Non-generic callers reach this through reflection in HandleSave, because the entity type
        /// is only known at run time.
        /// </summary>
        private static bool UserCanEdit<T>(User user) where T : Entity, new()
        {
            return Security.CanEdit<T>(user.ID, user.SecurityGroup.ID);
        }

        /// <summary>
        /// One server-side login. DatabaseSession is the session returned by Client.Validate and
        /// later handed to Client.Check2FA. Valid stays false until 2FA succeeds when the login
        /// required it.
        /// </summary>
        private class LoginSession
        {
            public Guid DatabaseSession { get; set; }
            public User User { get; set; }
            public bool Valid { get; set; }

            public LoginSession(Guid databaseSession, User user, bool valid)
            {
                DatabaseSession = databaseSession;
                User = user;
                Valid = valid;
            }
        }

        /// <summary>
        /// Static, so it is shared by every WebHandler instance and lives until the process ends.
        /// Every read or write of the dictionary itself is done under a lock on it.
        /// </summary>
        private static readonly Dictionary<Guid, LoginSession> Sessions = new();

        /// <summary>
        /// Returns null when the cookie is missing, is not a GUID, or names no known session. It
        /// deliberately returns sessions that are not yet Valid, because Handle2FA must find a
        /// session still waiting for its code.
        /// </summary>
        private LoginSession? GetClientSession(IRequest request)
        {
            if(!request.Cookies.ContainsKey("SessionID")) return null;

            if(Guid.TryParse(request.Cookies["SessionID"].Value, out Guid guid))
            {
                lock (Sessions) return Sessions.GetValueOrDefault(guid);
            }

            return null;
        }

        /// <summary>
        /// Only a Valid session counts as logged in. A session still awaiting 2FA gives null here,
        /// so handlers treat it as anonymous.
        /// </summary>
        private User? GetClientUser(IRequest request)
        {
            var session = GetClientSession(request);
            
            return session?.Valid == true ? session.User : null;
        }

        /// <summary>
        /// Registers a session that is Valid immediately, with Guid.Empty as its database session.
        /// It returns the new ID, which the caller must send back as the SessionID cookie.
        /// </summary>
        public static Guid LoginUser(User user)
        {
            var session = Guid.NewGuid();
            lock (Sessions) Sessions[session] = new LoginSession(Guid.Empty, user, true);
            return session;
        }

        #endregion

        #region Login System (/login)
        
        /// <summary>
        /// Serialized as the JSON body of a successful login. Recipient is filled only when
        /// Require2FA is true.
        /// </summary>
        private class ValidateResponse
        {
            public bool Require2FA { get; set; }
            public string Recipient { get; set; }
        }

        private class TwoFARequest
        {
            public string Code { get; set; }
        }

        /// <summary>
        /// Expects the SessionID cookie from HandleLogin and a JSON body with a Code. The check
        /// runs against the database session stored at login. A missing session, missing body or
        /// missing Code gives 400. A wrong code gives 401 and leaves the session invalid, so the
        /// client may retry.
        /// </summary>
        private IResponseBuilder Handle2FA(IRequest request)
        {
            var session = GetClientSession(request);

            if (session == null)
            {
                Logger.Send(LogType.Information, "", "Invalid request for 2FA: no Session ID cookie");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            if (request.Content == null)
            {
                Logger.Send(LogType.Information, session.User.UserID, "Invalid request for 2FA: no content");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            var content = Serialization.Deserialize<TwoFARequest>(request.Content);

            if (content?.Code == null)
            {
                Logger.Send(LogType.Information, session.User.UserID, "Invalid request for 2FA: invalid content");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            Logger.Send(LogType.Information, session.User.UserID, "2FA check for code");

            if (Client.Check2FA(content.Code, session.DatabaseSession))
            {
                Logger.Send(LogType.Information, session.User.UserID, "2FA check success!");
                // Mutates the shared LoginSession object. From the next request on, GetClientUser
                // returns this user.
                session.Valid = true;
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.OK);
            }

            Logger.Send(LogType.Information, session.User.UserID, "2FA check failed");
            return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Unauthorized);
        }

        /// <summary>
        /// Reads "username" and "password" from a JSON object. Any missing value, or unparseable
        /// content, gives 400.
        /// </summary>
        private IResponseBuilder HandleLogin(IRequest request)
        {
            var content = Serialization.Deserialize<Dictionary<string, object>>(request.Content);

            var username = content?.GetValueOrDefault("username")?.ToString();
            var password = content?.GetValueOrDefault("password")?.ToString();

            if (username == null || password == null)
            {
                Logger.Send(LogType.Information, "", "Username or password unspecified");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }
            Logger.Send(LogType.Information, "", $"Request to login with username '{username}'");

            var result = Client.Validate(username, password);

            // Failure and PasswordExpired both answer 401 without creating a session. Every other
            // status falls to default and creates one.
            switch (result.Status)
            {
                case ValidationStatus.Failure:
                    Logger.Send(LogType.Information, "", "User name or password is incorrect");
                    return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Unauthorized);
                case ValidationStatus.PasswordExpired:
                    Logger.Send(LogType.Information, "", "Password has expired");
                    return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Unauthorized);
                default:
                    var require2FA = result.Status == ValidationStatus.Require2FA;

                    var sessionId = Guid.NewGuid();
                    // The nested SecurityGroup initializer sets ID on the SecurityGroup instance
                    // the new User already holds; it does not assign a new object.
                    var user = new User()
                    {
                        ID = result.UserGuid,
                        UserID = result.UserID,
                        SecurityGroup =
                        {
                            ID = result.SecurityID
                        }
                    };
                    
                    // The session is stored before the response is sent. With Require2FA it stays
                    // invalid until Handle2FA accepts a code.
                    lock (Sessions) Sessions[sessionId] = new LoginSession(result.SessionID, user, !require2FA);

                    var response = new ValidateResponse()
                    {
                        Require2FA = require2FA
                    };
                    if (require2FA)
                    {
                        response.Recipient = result.Recipient2FA;
                        Logger.Send(LogType.Information, "", $"Login ({user.UserID}) requires 2FA!");
                    }
                    else
                    {
                        Logger.Send(LogType.Information, "", $"Login ({user.UserID}) Success!");
                    }

                    var body = Serialization.Serialize(response);

                    // The new session ID travels only in the cookie. The JSON body just tells the
                    // client whether a 2FA step follows.
                    return request.Respond()
                        .Cookie(new Cookie("SessionID", sessionId.ToString(), LoginExpiry))
                        .Content(new ResourceContent(Resource.FromString(body).Build()))
                        .Type(new FlexibleContentType(GenHTTP.Api.Protocol.ContentType.ApplicationJson))
                        .Status(GenHTTP.Api.Protocol.ResponseStatus.OK);
            }
        }

        #endregion

        #region Form Submission (/form_submission)

        /// <summary>
        /// The path includes its own segment, so POST /form_submission/SomeForm?id=GUID gives Parts
        /// ["form_submission", "SomeForm"]. Checks run in order: logged in (403), body present
        /// (400), JSON (415), entity segment present (404). The named type must then exist and
        /// derive from BaseEntityForm&lt;,,&gt; (404 otherwise).
        /// </summary>
        private IResponseBuilder HandleFormSubmission(IRequest request)
        {
            var base_user = GetClientUser(request);
            if(base_user == null)
            {
                Logger.Send(LogType.Information, "", "User is not logged in!");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Forbidden);
            }

            if (request.Content == null)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            if (request.ContentType.KnownType != GenHTTP.Api.Protocol.ContentType.ApplicationJson)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.UnsupportedMediaType);
            }

            var endpoint = request.Target.GetRemaining();

            if(endpoint.Parts.Count < 2)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            var entityName = endpoint.Parts[1].Value;

            var entityType = GetPersistentRemotableEntities(entityName).FirstOrDefault();

            if (entityType == null || !entityType.IsSubclassOfRawGeneric(typeof(BaseEntityForm<,,>)))
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            // BaseEntityForm's arguments are ordered <TParent, TParentLink, TForm>. They are
            // reordered below to match the resolved method's <TForm, TParentLink, TParent>:
            // generics[1] is the link and generics[0] the parent.
            var generics = entityType.GetSuperclassDefinition(typeof(BaseEntityForm<,,>)).GetGenericArguments();

            return typeof(WebHandler).GetMethod("HandleFormSubmissionResolvedGeneric", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(entityType, generics[1], generics[0]).Invoke(this, [request, base_user]) as IResponseBuilder;
        }

        /// <summary>
        /// If the id query is missing or not a GUID, TryParse leaves id as Guid.Empty and the
        /// lookup searches for that value. No matching form gives 404.
        /// </summary>
        private IResponseBuilder HandleFormSubmissionResolvedGeneric<TForm, TParentLink, TParent>(IRequest request, User user)
            where TForm : BaseEntityForm<TParent, TParentLink, TForm>, new()
            where TParentLink : BaseObject, IEntityLink<TParent>, new()
            where TParent : Entity, IRemotable, IPersistent, new()
        {
            Guid.TryParse(request.Query.GetValueOrDefault("id"), out var id);
            var form = new Client<TForm>().Load(Filter<TForm>.Where(x => x.ID).IsEqualTo(id)).FirstOrDefault();
            if (form == null)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            var parent = new Client<TParent>().Load(Filter<TParent>.Where(x => x.ID).IsEqualTo(form.Parent.ID)).FirstOrDefault();
            // The form's variables are looked up by the digital form the instance points to, not
            // by the instance itself. GenerateFormData maps the posted values onto them and may
            // also change the parent, which is why the parent's IsChanged is checked before
            // saving.
            var variables = new Client<DigitalFormVariable>().Load(Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(form.Form.ID));

            // A null result from GenerateFormData is treated as invalid input and gives 400
            // without saving anything.
            var formData = DigitalForm.GenerateFormData(Serialization.Deserialize<Dictionary<string, object>>(request.Content), variables, parent);
            if (formData == null)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            form.FormData = formData;
            // Completion is stamped with the server's local time and the logged-in user's ID and
            // UserID.
            form.FormCompleted = DateTime.Now;
            form.FormCompletedBy.ID = user.ID;
            form.FormCompletedBy.UserID = user.UserID;

            // The parent goes first, as DigitalFormDataModel.Update saves it before the instance.
            if (parent.IsChanged())
                new Client<TParent>().Save(parent, $"Edited by {user.UserID} from the web");
            new Client<TForm>().Save(form, $"Edited by {user.UserID} from the web");

            return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.OK);
        }

        #endregion

        #region WebTemplates/DataModels (/v1)

        /// <summary>
        /// A single static service shared by all handlers. Templates compile against
        /// WebTemplateBase&lt;&gt; with the custom reference resolver. Compiled templates are
        /// addressed by the numeric names stored in the templates cache.
        /// </summary>
        private static IRazorEngineService RazorService { get; set; } = RazorEngineService.Create(new TemplateServiceConfiguration()
        {
            BaseTemplateType = typeof(WebTemplateBase<>),
            ReferenceResolver = new RazorReferenceResolver()
        });

        /// <summary>
        /// Loads only the DataModel, Slug and Template columns of every stored template. Each
        /// compile is wrapped separately, so one broken template is logged and the rest still
        /// compile.
        /// </summary>
        private void CompileAllTemplates()
        {
            foreach(var row in new Client<WebTemplate>().Query(null, Columns.None<WebTemplate>().Add(x => x.DataModel).Add(x => x.Slug).Add(x => x.Template)).Rows)
            {
                var template = row.ToObject<WebTemplate>();
                try
                {
                    Logger.Send(LogType.Information, "", string.Format("Compiling Template {0}{1}", (!string.IsNullOrWhiteSpace(template.DataModel) ? template.DataModel + "/" : ""), template.Slug));
                    CompileTemplate(template);
                }
                catch (Exception e)
                {
                    LogTemplateError(e);
                }
            }
        }

        /// <summary>
        /// Logs the exception message cut at the first marker found. The first marker is tried,
        /// then the second, and with neither the whole message is kept. For example, "Errors: X.
        /// The template we tried to compile is: ..." is logged as "Errors: X. ".
        /// </summary>
        private static void LogTemplateError(Exception e)
        {
            int end = e.Message.IndexOf("The template we tried to compile is: ");
            if (end == -1)
                end = e.Message.IndexOf("------------- START -----------");
            if (end == -1)
                end = e.Message.Length;

            Logger.Send(LogType.Error, "", $"Error while compiling or running template: {e.Message[..end]}");
        }

        /// <summary>
        /// Maps "DataModel/Slug" to the source last compiled for it and the name it was compiled
        /// under. A template with an empty DataModel gets the key "/slug".
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, string>> templates = new();
        /// <summary>
        /// Counter for compiled template names. Interlocked keeps each name unique across threads.
        /// For example, the first compile gets "1", and a later edit of the same template compiles
        /// under "2" rather than reusing "1".
        /// </summary>
        private static int Key;

        /// <summary>
        /// Compiles only when the key is unknown or its stored source differs from
        /// template.Template. Each compile gets a fresh name, then the cache entry is replaced.
        /// Identical source is never recompiled.
        /// </summary>
        public static void CompileTemplate(WebTemplate template)
        {
            var key = template.DataModel + "/" + template.Slug;
            Tuple<string, string>? cache;
            lock (templates) templates.TryGetValue(key, out cache);
            if (cache != null)
            {
                if (template.Template != cache.Item1)
                {
                    var id = Interlocked.Increment(ref Key).ToString();
                    RazorService.Compile(template.Template, id, typeof(WebModel));
                    lock (templates) templates[key] = new (template.Template, id);
                }
            }
            else
            {
                var id = Interlocked.Increment(ref Key).ToString();
                RazorService.Compile(template.Template, id, typeof(WebModel));
                lock (templates) templates[key] = new(template.Template, id);
            }
        }

        /// <summary>
        /// Same cache rules as CompileTemplate. Changed or unseen source is compiled and run in one
        /// RunCompile call; unchanged source runs the cached compiled name. Any compile or run
        /// exception is logged and turned into null, which GetResponse renders as an empty page.
        /// </summary>
        public static string RunTemplate(WebTemplate template, object model = null)
        {
            try
            {
                var key = template.DataModel + "/" + template.Slug;

                Tuple<string, string>? cache;
                lock (templates) templates.TryGetValue(key, out cache);
                if (cache != null)
                {
                    if (template.Template != cache.Item1)
                    {
                        var id = Interlocked.Increment(ref Key).ToString();
                        var result = RazorService.RunCompile(template.Template, id, typeof(WebModel), model);
                        lock (templates) templates[key] = new(template.Template, id);
                        return result;
                    }

                    return RazorService.Run(cache.Item2, typeof(WebModel), model);
                }
                else
                {
                    var id = Interlocked.Increment(ref Key).ToString();
                    var result = RazorService.RunCompile(template.Template, id, typeof(WebModel), model);
                    lock (templates) templates[key] = new(template.Template, id);
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogTemplateError(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a default page for a data model that has no stored template. Slug is left unset,
        /// so every generated page for one data model shares the cache key "Model/" and compiles
        /// once.
        /// </summary>
        private WebTemplate GenerateNewPageForDataModel(string dataModel)
        {
            // Interpolated verbatim string: doubled braces become single Razor braces and doubled
            // quotes become one quote. The page loads company, logo, data model and user tables
            // and draws a company header. It shows the main entity table and any non-empty child
            // tables only when WebUtils.UserCanAccess allows viewing.
            var template = @$"@using PRSServer;
@using Selnoto.Classes;
@using ObmeLor.Core;
@using ObmeLor.Clients;
@using System.Reflection;
@using System.Text;
@{{
Model.LoadModel(
    new string[] {{ ""CompanyInformation"", ""CompanyLogo"", ""{dataModel}"", ""User"" }}
);
}}
<!DOCTYPE html>
<html>
    <head>
        <title>{dataModel}</title>
        <meta charset=""utf8"">
        <meta name=""viewport"" content=""width = device-width,initial-scale = 1"">
        <style>
        @(WebDatabaseInterface.GetStylesheet(""DEFAULT"").Style)
        </style>
    </head>
    <body>
        <header class=""prs-web_engine-header"">
    		@{{CoreTable companyInformationTable = Model.AsDictionary[typeof(CompanyInformation)];
    		if(companyInformationTable.Rows.Count > 0){{
    			CompanyInformation companyInformation = companyInformationTable.Rows[0].ToObject<CompanyInformation>();
    			
    			CoreTable documentTable = Model.AsDictionary[typeof(Document)];
    			Document logo = null;
    			foreach(var row in documentTable.Rows){{
    				if((Guid)row[""ID""] == companyInformation.Logo.ID){{
    					logo = row.ToObject<Document>();
    				}}
    			}}
                <div class=""left"">
        			@if(logo != null){{
        				<img src=""data:;base64,@(Convert.ToBase64String(logo.Data))"" class=""prs-web_engine-header_img"" />
        			}}
        		</div>
    			<div class=""center"">
    			    <h1>@companyInformation.CompanyName</h1>
    			</div>
                <div class=""right"">
                    <ul class=""prs-web_engine-header_address"">
                        <li>@(companyInformation.PostalAddress.Street)</li>
                        <li>@(companyInformation.PostalAddress.City), @(companyInformation.PostalAddress.State) @(companyInformation.PostalAddress.PostCode)</li>
                    </ul>
                </div>
    		}}
    		}}
        </header>
        <main>
            <h1>@Model.Name</h1>
            @if(WebUtils.UserCanAccess<CanView<{dataModel}>>(Model)){{
                <div class=""table_scroll"">
                    @Raw(WebUtils.BuildHTMLTableFromCoreTable<{dataModel}>(Model.AsDictionary[typeof({dataModel})],WebUtils.EntityTableColumns.VISIBLE))
                </div>
                foreach(var item in Model.AsDictionary){{
                    if(item.Key != typeof({dataModel}) && Model.IsChildTable(item.Key.Name) && item.Value.Rows.Count > 0){{
                        @:<br/>
                        <div class=""table_scroll"">
                            @Raw(WebUtils.BuildHTMLTableFromCoreTable(item.Key, item.Value, WebUtils.EntityTableColumns.VISIBLE))
                        </div>
                    }}
                }}
            }}
        </main>
    </body>
</html>";
            return new WebTemplate()
            {
                DataModel = dataModel,
                Template = template
            };
        }

        /// <summary>
        /// Built lazily on first lookup by the instance that needs it and kept for that instance's
        /// lifetime.
        /// </summary>
        private List<Type> _persistentRemotable;

        /// <summary>
        /// Gets any entities in the assemblies with the given name that are persistent and remotable.
        /// Caches it to the _persistentRemotable field.
        /// </summary>
        /// <param name="entityName">The name of the entity</param>
        /// <returns>THe collection of entity types that have the given name.</returns>
        private IEnumerable<Type> GetPersistentRemotableEntities(string entityName)
        {
            if(_persistentRemotable  == null)
            {
                // Scans every type CoreUtils.TypeList offers and keeps those implementing both
                // IRemotable and IPersistent.
                _persistentRemotable = CoreUtils.TypeList(e => e.GetInterfaces().Contains(typeof(IRemotable)) 
                                                            && e.GetInterfaces().Contains(typeof(IPersistent)))
                                                .ToList();
            }
            
            // Matches on the short type name only, so types in different namespaces with the same
            // name all match. Callers take the first.
            return _persistentRemotable.Where(x => x.Name == entityName);
        }

        /// <summary>
        /// Adds two tables every template can read. "User" always has the User columns, with one
        /// row when someone is logged in and none otherwise. "Queries" has one Key/Value row per
        /// query parameter, so ?id=abc&amp;tab=2 gives two rows.
        /// </summary>
        private void PrepareDataModel(DataModel model, IRequest request, User user)
        {
            var table = new CoreTable();

            table.LoadColumns(typeof(User));
            
            if(user != null) table.LoadRow(user);

            model.SetTableData(typeof(User), table);

            table = new CoreTable();
            table.Columns.Add(new CoreColumn() { ColumnName = "Key", DataType = typeof(string) });
            table.Columns.Add(new CoreColumn() { ColumnName = "Value", DataType = typeof(string) });

            foreach (var (key, value) in request.Query)
            {
                var row = table.NewRow(false);
                row["Key"] = key;
                row["Value"] = value;
                table.Rows.Add(row);
            }

            model.AddTable(typeof(CoreTable), table, false, "Queries");
        }

        /// <summary>
        /// A template can take over the reply by setting model.Response; that builder is returned
        /// as is, and the rendered text and model.Cookies are dropped. Otherwise the output is sent
        /// as HTML with each cookie the template added.
        /// </summary>
        private IResponseBuilder GetResponse(WebTemplate template, WebModel model)
        {
            var content = RunTemplate(template, model) ?? "";
            if (model.Response != null) return model.Response;

            var response = model.Request.Respond()
                .Content(content)
                .Type(new FlexibleContentType(GenHTTP.Api.Protocol.ContentType.TextHtml));

            foreach (var (key, value) in model.Cookies)
            {
                response.Cookie(new Cookie(key, value));
            }

            return response;
        }

        /// <summary>
        /// Looks up the template by slug, data model and root flag. With none stored, it falls back
        /// to GenerateNewPageForDataModel; that page skips the Visible check. A stored template
        /// that is not Visible gives 404. The data model is filtered to the single entity with
        /// entityId.
        /// </summary>
        private IResponseBuilder HandleDataModelWithResolvedEntity<T>(IRequest request, string slug, string dataModelName, Guid entityId, bool isRoot) where T : Entity, IPersistent, IRemotable, new()
        {
            var templateTable = new Client<WebTemplate>().Query(
                        Filter<WebTemplate>.Where(x => x.Slug).IsEqualTo(slug)
                        .And(x => x.DataModel).IsEqualTo(dataModelName)
                        .And(x => x.RootURL).IsEqualTo(isRoot),
                        Columns.None<WebTemplate>().Add(x => x.Template).Add(x => x.Visible).Add(x => x.Slug).Add(x => x.DataModel)
                        ).Rows;
            WebTemplate template;

            if(templateTable.Count == 0)
            {
                template = GenerateNewPageForDataModel(dataModelName);
                Logger.Send(LogType.Information, "ADMIN", "Template generated");
            }
            else
            {
                template = templateTable[0].ToObject<WebTemplate>();

                if (!template.Visible)
                {
                    Logger.Send(LogType.Information, "ADMIN", "Template is not public");
                    return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
                }

                Logger.Send(LogType.Information, "ADMIN", "Template retrieved");
            }

            var datamodel = new AutoDataModel<T>(Filter<T>.Where(x => x.ID).IsEqualTo(entityId));

            var user = GetClientUser(request);

            PrepareDataModel(datamodel, request, user);

            var model = new WebModel(datamodel, request, user);
            return GetResponse(template, model);
        }

        private IResponseBuilder HandleWebTemplate(IRequest request, string slug, bool isRoot = false)
        {
            // Only templates with an empty DataModel are standalone pages. Unlike the entity
            // variant, a missing template gives 404 and nothing is generated.
            var templateTable = new Client<WebTemplate>().Query(
                        Filter<WebTemplate>.Where(x => x.Slug).IsEqualTo(slug)
                        .And(x => x.DataModel).IsEqualTo("")
                        .And(x => x.RootURL).IsEqualTo(isRoot),
                        Columns.None<WebTemplate>().Add(x => x.Template).Add(x => x.Visible).Add(x => x.Slug).Add(x => x.DataModel)
                        ).Rows;

            if (templateTable.Count == 0)
            {
                Logger.Send(LogType.Information, "ADMIN", "Template does not exist");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            var template = templateTable[0].ToObject<WebTemplate>();

            if (!template.Visible)
            {
                Logger.Send(LogType.Information, "ADMIN", "Template is not public");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            Logger.Send(LogType.Information, "ADMIN", "Template retrieved");

            // The page has no entity data of its own, only the User and Queries tables added by
            // PrepareDataModel.
            var datamodel = new EmptyDataModel();

            var user = GetClientUser(request);

            PrepareDataModel(datamodel, request, user);

            var model = new WebModel(datamodel, request, user);
            return GetResponse(template, model);
        }

        /// <summary>
        /// Segments after any "v1" prefix. None goes to HandleUnknown and one names a standalone
        /// page. Two or more are read as entity then slug, and later segments are ignored. For
        /// example, /v1/Job/view?id=GUID gives entity "Job" and slug "view". The id query parameter
        /// is required and must be a GUID, or the reply is 400.
        /// </summary>
        private IResponseBuilder HandleDataModel(IRequest request, IList<string> endpoint, bool isRoot = false)
        {
            if (endpoint.Count == 0)
            {
                return HandleUnknown(request);
            }
            else if (endpoint.Count == 1)
            {
                return HandleWebTemplate(request, endpoint[0], isRoot);
            }

            var entity = endpoint[0];
            var slug = endpoint[1];

            var id = request.Query.GetValueOrDefault("id");

            if (id == null)
            {
                Logger.Send(LogType.Error, "", "No entity id passed");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            if (!Guid.TryParse(id, out Guid entityId))
            {
                Logger.Send(LogType.Error, "", "Invalid GUID format '" + id + "'");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            Logger.Send(LogType.Information, "ADMIN", "Request to Datamodel '" + entity + "' with slug '" + slug + "' and entity id '" + id + "'");

            // An unknown entity name gives 404 before any reflection is attempted.
            var entityTypes = GetPersistentRemotableEntities(entity);
            if (entityTypes.Count() == 0)
            {
                Logger.Send(LogType.Error, "", "No entity named '" + entity + "'");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            var entityType = entityTypes.First();

            // Found by name because the generic method cannot be referenced directly with a
            // run-time type. Only one method of that name exists here, so FirstOrDefault picks it.
            var method = typeof(WebHandler).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.Name == "HandleDataModelWithResolvedEntity").FirstOrDefault().MakeGenericMethod(entityType);

            return method.Invoke(this, [request, slug, entity, entityId, isRoot]) as IResponseBuilder;
        }

        /// <summary>
        /// Writes each property whose editor is visible, keyed by property name. A property with a
        /// LookupEditor is keyed as Name + "$ID" instead, so a lookup named X appears as "X$ID". ID
        /// is always added last, whatever the editor settings. DeserializeEditedEntity reads the
        /// same keys back.
        /// </summary>
        public static Dictionary<string, object> SerializeEntityForEditing(Type entityType, Entity entity)
        {
            Dictionary<string, object> returnData = new();

            foreach (var prop in DatabaseSchema.Properties(entityType))
            {
                var editor = prop.Editor;
                if (editor.Editable.EditorVisible())
                {
                    if (editor is LookupEditor)
                        returnData[prop.Name + "$ID"] = entity.GetPropertyValue(prop.Name);
                    else
                        returnData[prop.Name] = entity.GetPropertyValue(prop.Name);
                }
            }

            returnData["ID"] = entity.ID;
            return returnData;
        }

        /// <summary>
        /// Only a string ID that parses to a non-empty GUID loads an existing record. A missing
        /// record, or any other ID value, starts from a new T. Properties are then overwritten from
        /// the data, converted with ChangeType to each property's type.
        /// </summary>
        public static T DeserializeEditedEntity<T>(Dictionary<string, object> data)
            where T : Entity, IRemotable, IPersistent, new()
        {
            T entity;

            if (data.GetValueOrDefault("ID") is string str && Guid.TryParse(str, out Guid guid) && guid != Guid.Empty)
            {
                entity = new Client<T>().Load(Filter<T>.Where(x => x.ID).IsEqualTo(guid)).FirstOrDefault();
                entity ??= new T();
            }
            else
                entity = new T();

            foreach (var prop in DatabaseSchema.Properties(typeof(T)))
            {
                if (prop.Editor is not LookupEditor)
                {
                    var value = data.GetValueOrDefault(prop.Name);
                    // Absent or null values leave the property as loaded, so a partial payload
                    // changes only the fields it sends.
                    if (value != null)
                        entity.SetPropertyValue(prop.Name, value.ChangeType(prop.PropertyType));
                }
                else
                {
                    // For lookups the "$ID" key written by SerializeEntityForEditing wins, and the
                    // plain name is the fallback.
                    var value = data.GetValueOrDefault(prop.Name + "$ID") ?? data.GetValueOrDefault(prop.Name);
                    if (value != null)
                        entity.SetPropertyValue(prop.Name, value.ChangeType(prop.PropertyType));
                }
            }

            return entity;
        }

        /// <summary>
        /// The path includes its own segment, so POST /save/Job gives Parts ["save", "Job"]. Checks
        /// run in order: entity segment present (404), body present (400), JSON (415), logged in
        /// (403), known entity (404) and edit rights (403). Only then is the body deserialized and
        /// saved.
        /// </summary>
        private IResponseBuilder HandleSave(IRequest request)
        {
            var endpoint = request.Target.GetRemaining();
            Logger.Send(LogType.Information, "ADMIN", "Request to endpoint '" + endpoint + "'");
            if (endpoint.Parts.Count < 2)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            if (request.Content == null)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            if (request.ContentType?.KnownType != GenHTTP.Api.Protocol.ContentType.ApplicationJson)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.UnsupportedMediaType);
            }

            var user = GetClientUser(request);
            if(user == null)
            {
                Logger.Send(LogType.Information, "", "User is not logged in!");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Forbidden);
            }

            var entityName = endpoint.Parts[1].Value;
            
            var entityType = GetPersistentRemotableEntities(entityName).FirstOrDefault();

            if(entityType is null)
            {
                Logger.Send(LogType.Information, "", $"Entity {entityName} does not exist");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }
            // UserCanEdit is static; passing this to Invoke is ignored for static methods. If the
            // method were not found, the null result is read as false and the request is refused.
            var userCanAccessMethod = typeof(WebHandler).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(x => x.Name == "UserCanEdit").FirstOrDefault()?.MakeGenericMethod(entityType);
            
            if(!(bool)(userCanAccessMethod?.Invoke(this, [user]) ?? false))
            {
                Logger.Send(LogType.Information, "", $"User does not have the security rights to edit {entityName}!");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Forbidden);
            }


            var data = Serialization.Deserialize<Dictionary<string, object>>(request.Content);

            // Loads or creates the entity and applies the posted fields as DeserializeEditedEntity
            // describes. ClientFactory then picks a client for the run-time type to save it.
            var entity = typeof(WebHandler).GetMethod("DeserializeEditedEntity", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(entityType).Invoke(this, new[] { data }) as Entity;
            ClientFactory.CreateClient(entityType).Save(entity, $"Edited by {user.UserID} from the web");
            Logger.Send(LogType.Information, user.UserID, $"{entityName} saved with ID '{entity.ID}'");

            // The saved entity is echoed back in editing form. A newly created record therefore
            // returns to the client with its assigned ID.
            var body = Serialization.Serialize(SerializeEntityForEditing(entityType, entity));

            return request.Respond().Content(new ResourceContent(Resource.FromString(body).Build())).Type(GenHTTP.Api.Protocol.FlexibleContentType.Get(GenHTTP.Api.Protocol.ContentType.ApplicationJson)).Status(GenHTTP.Api.Protocol.ResponseStatus.OK);
        }

        #endregion

        #region Document (/document)

        private enum DocumentError
        {
            NOT_FOUND,
            TOO_LARGE
        }

        /// <summary>
        /// Immutable carrier for the three document columns HandleDocument needs.
        /// </summary>
        private class DocumentData
        {
            public DocumentData(byte[] data, string fileName, bool priv)
            {
                Data = data;
                FileName = fileName;
                Private = priv;
            }

            public byte[] Data { get; }
            public string FileName { get; }
            public bool Private { get; }
        }

        /// <summary>
        /// Queries only Data, FileName and Private for one ID. It returns null when no row matches.
        /// </summary>
        private DocumentData? GetDocumentByID(Guid guid)
        {
            var row = new Client<Document>().Query(Filter<Document>.Where(x => x.ID).IsEqualTo(guid), Columns.None<Document>().Add(x => x.Data).Add(x => x.FileName).Add(x => x.Private)).Rows;
            if (row.Count == 0)
                return null;

            var document = row[0];

            return new(document.Get<Document, byte[]>(x => x.Data), document.Get<Document, string>(x => x.FileName), document.Get<Document, bool>(x => x.Private));
        }

        /// <summary>
        /// Requires a GUID "id" query parameter (400 otherwise) and answers 404 when no document
        /// matches. View rights matter only for documents marked Private; other documents are
        /// served without a login.
        /// </summary>
        private IResponseBuilder HandleDocument(IRequest request)
        {
            var user = GetClientUser(request);
            bool hasViewRights = user != null && Security.CanView<Document>(user.ID, user.SecurityGroup.ID);

            DocumentData? data;

            var id = request.Query.GetValueOrDefault("id");

            if (id != null)
            {
                if (!Guid.TryParse(id, out Guid guid))
                {
                    Logger.Send(LogType.Error, "", "Invalid GUID format '" + id + "'");
                    return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
                }
                Logger.Send(LogType.Error, "", $"Request to document with id '{id}'");
                data = GetDocumentByID(guid);
            }
            else
            {
                Logger.Send(LogType.Error, "", "No document id passed");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.BadRequest);
            }

            if (data == null)
            {
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }
            else if (data.Private && !hasViewRights)
            {
                Logger.Send(LogType.Error, "", "User is not authorised to access this resource");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.Forbidden);
            }

            // The type is chosen from the stored file name's extension, lower-cased so ".PDF" and
            // ".pdf" match.
            var extension = Path.GetExtension(data.FileName).ToLower();

            // With any "to_img" value, a PDF is rendered to JPEG images and their serialized list
            // is sent instead of the file. For other extensions the flag is ignored.
            if (request.Query.GetValueOrDefault("to_img") != null && extension == ".pdf")
            {
                var bitmaps = WebUtils.RenderPDFToImages(data.Data, WebUtils.ImageEncoding.JPEG);
                var body = Serialization.Serialize(bitmaps);

                return request.Respond().Content(new ResourceContent(Resource.FromString(body).Build())).Type(new FlexibleContentType(GenHTTP.Api.Protocol.ContentType.ImageJpg));
            }

            // Anything other than pdf, png, jpg or jpeg is sent as an octet stream.
            GenHTTP.Api.Protocol.ContentType contenttype;
            switch (extension)
            {
                case ".pdf":
                    contenttype = GenHTTP.Api.Protocol.ContentType.ApplicationPdf;
                    break;
                case ".png":
                    contenttype = GenHTTP.Api.Protocol.ContentType.ImagePng;
                    break;
                case ".jpg":
                case ".jpeg":
                    contenttype = GenHTTP.Api.Protocol.ContentType.ImageJpg;
                    break;
                default:
                    contenttype = GenHTTP.Api.Protocol.ContentType.ApplicationOctetStream;
                    break;
            }

            return request.Respond().Content(new ByteArrayResource(data.Data, data.FileName, FlexibleContentType.Get(contenttype))).Type(new FlexibleContentType(contenttype));
        }

        #endregion

        #region General

        /// <summary>
        /// Sends requests by the first path segment. "v1" drops that segment before data model
        /// handling, while any unrecognised first segment is treated as a root URL with all its
        /// segments kept. For example, /about is a root standalone page named "about".
        /// </summary>
        private IResponseBuilder HandleGet(IRequest request)
        {
            var endpoint = request.Target.GetRemaining();
            if (endpoint.Parts.Count == 0)
            {
                Logger.Send(LogType.Error, "", $"Request to endpoint '{endpoint}' from IP {request.Client.IPAddress} does not exist!");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            Logger.Send(LogType.Information, "ADMIN", "Request to endpoint '" + endpoint + "'");
            IResponseBuilder response = endpoint.Parts[0].Value switch
            {
                "v1" => HandleDataModel(request, endpoint.Parts.Select(x => x.Value).Skip(1).ToList()),
                "document" => HandleDocument(request),
                "test" => HandleTest(request),
                _ => HandleDataModel(request, endpoint.Parts.Select(x => x.Value).ToList(), isRoot: true)
            };
            if (response == null)
            {
                Logger.Send(LogType.Error, "", $"Request to endpoint '{endpoint}' from IP {request.Client.IPAddress} does not exist!");
                return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
            }

            // Renews a known session's cookie with a fresh LoginExpiry on every GET, so an active
            // session keeps extending its expiry. Unknown IDs get no cookie.
            if(request.Cookies.TryGetValue("SessionID", out var cookie))
            {
                try
                {
                    // Guid.Parse throws FormatException for a malformed cookie, which the catch
                    // below absorbs.
                    var sessionId = Guid.Parse(cookie.Value);
                    bool exists;
                    lock (Sessions) exists = Sessions.ContainsKey(sessionId);
                    if (exists)
                    {
                        response.Cookie(new Cookie("SessionID", cookie.Value, LoginExpiry));
                    }
                }
                catch(FormatException)
                {
                    // Session ID is invalid GUID. Ignored.
                }
            }

            return response;
        }

        /// <summary>
        /// Logs method, path and client IP, then answers 404.
        /// </summary>
        private IResponseBuilder HandleUnknown(IRequest request)
        {
            Logger.Send(LogType.Error, "", $"{request.Method.RawMethod} request to endpoint '{request.Target.Path}' from IP {request.Client.IPAddress} does not exist!");
            return request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.NotFound);
        }

        /// <summary>
        /// GET and HEAD share HandleGet. POST is sent by the current segment, with "v1" and unknown
        /// segments going to data model handling as in HandleGet. Any other method gets 405 with an
        /// Allow header.
        /// </summary>
        public override ValueTask<IResponse> HandleAsync(IRequest request)
        {
            try
            {
                return request.Method.KnownMethod switch
                {
                    RequestMethod.GET or RequestMethod.HEAD => new(HandleGet(request).Build()),
                    RequestMethod.POST => new((request.Target.Current?.Value switch
                    {
                        "login" => HandleLogin(request),
                        "2fa" => Handle2FA(request),
                        "save" => HandleSave(request),
                        "form_submission" => HandleFormSubmission(request),
                        "v1" => HandleDataModel(request, request.Target.GetRemaining().Parts.Select(x => x.Value).Skip(1).ToList()),
                        _ => HandleDataModel(request, request.Target.GetRemaining().Parts.Select(x => x.Value).ToList(), isRoot: true)
                    }).Build()),
                    _ => new(request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.MethodNotAllowed).Header("Allow", "GET, HEAD").Build()),
                };
            }
            catch (Exception ex)
            {
                // Any exception thrown by a handler, including reflection failures and parse
                // errors, is logged here and turned into a 500 with no body.
                Logger.Send(LogType.Error, ClientFactory.UserID, ex.Message);
                return new(request.Respond().Status(GenHTTP.Api.Protocol.ResponseStatus.InternalServerError).Build());

            }
        }

        #endregion
    }
}
