/*
 * Shows the configured PRS servers as grid rows, and installs, reconfigures, starts, stops and
 * removes the Windows service behind each one. Rows are rebuilt from the stored server
 * configuration sections. `_services` holds the matching `ServiceController` objects and is
 * swapped as a whole whenever the set changes. After the first load, a background loop polls each
 * service once a second. It records status changes and whether the database and web servers answer
 * securely, then asks the UI thread to redraw. Menu actions that edit server data point the shared
 * client factory at one database server at a time. They count the open users of that connection in
 * `currentServerUsers`, so a second server can't be opened while windows of the first are still
 * open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Editors;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using RestSharp;
using PRSClasses;
using PRSServer.Forms.DatabaseLicense;
using PRSServer.Forms.Version9Update;
using PRSServices;


namespace PRSServer
{
    public partial class ServerGrid : DynamicGrid<Server>
    {
        /// <summary>
        /// Background polling task; it is started only once, by the first `Reload` call, and runs
        /// until `cancel` is signalled.
        /// </summary>
        private Task _monitor;
        /// <summary>
        /// Installed services whose names match a configured server key. It is always replaced with
        /// `Interlocked.Exchange` rather than edited in place, so the polling thread reads either
        /// the old set or the new one.
        /// </summary>
        private ConcurrentBag<ServiceController> _services = new ConcurrentBag<ServiceController>();
        /// <summary>
        /// Token source for the polling loop; both the loop condition and `Task.Run` use its token.
        /// </summary>
        private CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Icon for a server that answered over HTTPS; `insecureImage` below is used for one that
        /// did not.
        /// </summary>
        ImageSource secureImage = Lucide.lock_;
        ImageSource insecureImage = Lucide.lock_open;
        /// <summary>
        /// Last status the polling loop saw for each service key, compared on the next pass to
        /// decide whether the row needs redrawing.
        /// </summary>
        private Dictionary<string, ServiceControllerStatus> _serviceStatuses = new Dictionary<string, ServiceControllerStatus>();
        /// <summary>
        /// Per server key, whether the last probe found an HTTPS connection. A missing key means no
        /// probe applies (service stopped or no running certificate engine), and the security
        /// column then shows no icon for that row.
        /// </summary>
        private Dictionary<string, bool> _secureConnections = new Dictionary<string, bool>();

        /// <summary>
        /// One RPC pipe per database server key, created and connected the first time that server
        /// is probed and reused on every later pass.
        /// </summary>
        private Dictionary<string, RpcClientPipeTransport> _pipemonitors =
            new Dictionary<string, RpcClientPipeTransport>();

        /// <summary>
        /// One `HttpClient` per web server key, created on first probe with the server's listen
        /// port and reused afterwards.
        /// </summary>
        private Dictionary<string, HttpClient> _webmonitors = new Dictionary<string, HttpClient>();

        /// <summary>
        /// Keyed by the integer value of `ServiceControllerStatus`: 1 Stopped, 2 StartPending, 3
        /// StopPending, 4 Running, 5 ContinuePending, 6 PausePending, 7 Paused. Key 0 is used for a
        /// server with no installed service, so every value `StateImage` can produce has an entry.
        /// </summary>
        private readonly Dictionary<int, ImageSource> _stateimages = new()
        {
            { 0, Lucide.circle_alert },
            { 1, Lucide.pause },
            { 2, Lucide.cog },
            { 3, Lucide.cog },
            { 4, Lucide.check_circle },
            { 5, Lucide.cog },
            { 6, Lucide.cog },
            { 7, Lucide.pause },
        };

        /// <summary>
        /// Icon for each server type. `TypeImage` and `CreateMenu` index this directly, so a new
        /// `ServerType` needs an entry here or those lookups throw.
        /// </summary>
        private readonly Dictionary<ServerType, ImageSource> _typeimages = new()
        {
            { ServerType.Database, Lucide.database },
            { ServerType.GPS, Lucide.locate_fixed },
            { ServerType.AutoDiscovery, Lucide.badge },
            { ServerType.Scheduler, Lucide.calendar },
            { ServerType.Web, Lucide.globe },
            { ServerType.CertificateEngine, Lucide.award },
        };
        

        /// <summary>
        /// Builds the action columns, sets row sizing and adds the toolbar buttons. The recovery
        /// button is added only when its executable sits next to this assembly.
        /// </summary>
        public ServerGrid()
        {
            // The order of these columns matters: the polling loop addresses the security column
            // as `ActionColumns[1]`, so it must stay the second column added.
            ActionColumns.Add(
                new DynamicImageColumn(TypeImage)
                {
                    Position = DynamicActionColumnPosition.Left, ToolTip = TypeToolTip
                });

            // Security column: it is shown on the left while a certificate engine is running, and
            // the polling loop hides it otherwise.
            ActionColumns.Add(
                new DynamicImageColumn(SecureImage)
                {
                    Position = DynamicActionColumnPosition.Left, ToolTip = SecureToolTip
                });
            
            // Clicking the state icon runs `StateAction`, which starts, stops or resumes the
            // service depending on its current status.
            ActionColumns.Add(
                new DynamicImageColumn(StateImage, StateAction)
                {
                    Position = DynamicActionColumnPosition.Right, ToolTip = StateToolTip
                });

            // Per-row menu; `CreateServerMenu` fills it according to the server type.
            ActionColumns.Add(
                new DynamicMenuColumn(CreateServerMenu, ServerMenuStatus)
                {
                    Position = DynamicActionColumnPosition.Right, ToolTip = MenuToolTip
                });

            RowHeight = 40;
            FontSize = 14;


            // Both buttons have empty captions and rely on their icon and tooltip text.
            _channelButton = AddButton("", Lucide.refresh_cw, "Change Update Channel", EditUpdateChannel_Click);
            _statusButton = AddButton("", Lucide.lock_, "Check Service Status", ShowServiceStatus);

            // The recovery utility is looked for in a `PRSRecovery` subfolder of the directory
            // holding this assembly; if it is absent, `_recoveryButton` stays null.
            if (File.Exists(Path.Combine(BaseDirectory(), "PRSRecovery", "PRSRecovery.exe")))
                _recoveryButton =
                    AddButton("", ImageUtils.SvgToDrawingImage("/Resources/recovery.svg"), "Launch Recovery Utility", LaunchRecovery);
        }

        /// <summary>
        /// Folder of the running assembly, or an empty string when no directory can be taken from
        /// its location, in which case the paths built from it become relative.
        /// </summary>
        private static string BaseDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        }

        /// <summary>
        /// Turns on add, edit, delete and help for the grid on top of the base options.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.ShowHelp = true;
        }

        /// <summary>
        /// With a null row (the column header) it shows the locked icon. With no recorded probe
        /// result for the key it returns null, leaving the cell blank.
        /// </summary>
        private ImageSource SecureImage(CoreRow row)
        {
            if (row == null) return secureImage;

            var key = row.Get<Server, string>(x => x.Key);

            if (_secureConnections.TryGetValue(key, out var secure))
            {
                if (secure == false)
                    return insecureImage;
                else
                    return secureImage;
            }

            // Reached when the polling loop has no security result for this key, for example
            // because the service is stopped or no certificate engine is running.
            return null;
        }

        /// <summary>
        /// Tooltip counterpart of `SecureImage`: it uses the same three cases (header, probed, not
        /// probed) and returns null when not probed.
        /// </summary>
        private FrameworkElement SecureToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row == null) return column.TextToolTip("Connection Security");

            var key = row.Get<Server, string>(x => x.Key);

            if (_secureConnections.TryGetValue(key, out var secure))
            {
                if (secure == false)
                    return column.TextToolTip("Insecure (HTTP) Connection");
                else
                    return column.TextToolTip("Secure (HTTPS) Connection");
            }

            return null;
        }


        /// <summary>
        /// Hidden only for the header row; every real row gets an enabled menu.
        /// </summary>
        private DynamicMenuStatus ServerMenuStatus(CoreRow arg)
        {
            if (arg == null) return DynamicMenuStatus.Hidden;

            return DynamicMenuStatus.Enabled;
        }

        /// <summary>
        /// Adds the common console and log items, then extra items for database, web and scheduler
        /// servers; other types get only the common two.
        /// </summary>
        private void CreateServerMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row == null) return;

            // Always `Enabled` here, since a null row has already returned. The status checks
            // below therefore only make a difference for "View Console", which is also disabled
            // while a console for this key is open.
            var menustatus = ServerMenuStatus(row);

            if (menustatus == DynamicMenuStatus.Hidden) return;

            var servertype = row.Get<Server, ServerType>(x => x.Type);
            var key = row.Get<Server, string>(x => x.Key);

            // The console item is disabled while `_consoles` already has a window for this key,
            // matching the early return in `StartConsole`.
            column.AddItem("View Console", Lucide.locate_fixed, i => StartConsole(i, key), default,
                menustatus == DynamicMenuStatus.Enabled && !_consoles.ContainsKey(key));

            // Log search still needs the service to be running; `SearchLogFiles` checks this when
            // clicked.
            column.AddItem("Search Log Files", Lucide.list_tree, i => SearchLogFiles(i), default,
                menustatus == DynamicMenuStatus.Enabled);

            // Database-only tools: custom fields and scripts go through the RPC connection of
            // `ConfigureIPCServer`, deletions through a local SQLite connection, and license
            // update through the RPC connection as well.
            if (servertype.Equals(ServerType.Database))
            {
                column.AddSeparator();

                column.AddItem("Custom Fields", Lucide.settings_2, o => EditCustomFields(o), default,
                    menustatus == DynamicMenuStatus.Enabled);
                column.AddItem("Database Scripts", Lucide.script, p => EditDatabaseScripts(p), default,
                    menustatus == DynamicMenuStatus.Enabled);

                column.AddSeparator();
                column.AddItem("Update License", Lucide.key_round, r => UpdateDatabaseLicense(r), default,
                    menustatus == DynamicMenuStatus.Enabled);

                column.AddSeparator();
                column.AddItem("Manage Deletions", Lucide.circle_x, t => ManageDeletions(t), default,
                    menustatus == DynamicMenuStatus.Enabled);

                column.AddSeparator();
                // Enabled regardless of the menu status, and `UpdateDatabaseFile` does no running
                // check before converting.
                column.AddItem("Update Database File to v9", Lucide.database, w => UpdateDatabaseFile(w), default,
                    true);
            }
            else if (servertype.Equals(ServerType.Web))
            {
                column.AddSeparator();
                column.AddItem("Edit Templates", Lucide.script, y => EditWebTemplates(y), default,
                    menustatus == DynamicMenuStatus.Enabled);
                
                column.AddItem("Edit Styles", Lucide.css, i => EditWebStyles(i), default,
                    menustatus == DynamicMenuStatus.Enabled);
                
                column.AddItem("Edit Documents", Lucide.pdf, j => EditWebDocuments(j), default,
                    menustatus == DynamicMenuStatus.Enabled);

                
                column.AddSeparator();
                column.AddItem("PRS Mobile Settings", Lucide.globe, j => PRSMobileSettings(j), default,
                    menustatus == DynamicMenuStatus.Enabled);
            }
            else if (servertype.Equals(ServerType.Scheduler))
            {
                column.AddSeparator();
                column.AddItem("Scheduled Scripts", Lucide.script, id => EditScheduledScripts(id), default,
                    menustatus == DynamicMenuStatus.Enabled);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match of the service name against the server key; returns null
        /// when no installed service has that name.
        /// </summary>
        private ServiceController GetService(string key)
        {
            return _services.FirstOrDefault(x => string.Equals(x.ServiceName, key));
        }

        /// <summary>
        /// Always opens the server configuration help page, whatever slug the base class passes.
        /// </summary>
        protected override void ShowHelp(string slug)
        {
            base.ShowHelp("Server_Configuration");
        }

        /// <summary>
        /// Stops every running PRS service and saves their names as `StartServers` in the startup
        /// settings, so that the next `Reload` starts them again.
        /// </summary>
        public void BeforeUpdate()
        {
            // The service set is re-read first, so that servers added or removed since the last
            // load are included in the stop.
            var sections = PRSService.GetConfiguration().LoadAll();

            RefreshServices(sections);

            var toRestart = new List<string>();

            // Only services in `Running` state are stopped and remembered; paused or pending ones
            // are left as they are and not restarted later.
            foreach (var service in _services)
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    toRestart.Add(service.ServiceName);
                }
            }

            // Overwrites any earlier list rather than merging with it.
            var startupConfig = PRSService.GetConfiguration<ServerStartupSettings>();
            var startupSettings = startupConfig.Load();
            startupSettings.StartServers = toRestart;
            startupConfig.Save(startupSettings);
        }

        /// <summary>
        /// Keeps only the installed Windows services whose name is a configured section key, so
        /// unrelated services on the machine never enter `_services`.
        /// </summary>
        private void RefreshServices(Dictionary<string, ServerSettings> sections)
        {
            Interlocked.Exchange(ref _services,
                new ConcurrentBag<ServiceController>(ServiceController.GetServices()
                    .Where(x => sections.ContainsKey(x.ServiceName))));
        }

        /// <summary>
        /// Builds the table from the configuration sections rather than from the criteria passed
        /// in. It starts any servers left pending by `BeforeUpdate`, hands the table to the grid,
        /// and on the first call starts the polling loop.
        /// </summary>
        protected override void Reload(ObmeLor.Core.Filters<Server> criteria, Columns<Server> columns,
            ref SortOrder<Server> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(Server));
            
            // Configuration sections are keyed by server key, which is also the Windows service
            // name.
            var sections = PRSService.GetConfiguration().LoadAll();
            
            RefreshServices(sections);
         
            // Restarts services stopped by `BeforeUpdate`. A name with no matching service is
            // skipped by the null-conditional call, and a start failure is logged without stopping
            // the others.
            var startupConfig = PRSService.GetConfiguration<ServerStartupSettings>();
            var startup = startupConfig.Load();
            foreach (var service in startup.StartServers)
            {
                try
                {
                    _services.FirstOrDefault(x => x.ServiceName == service)?.Start();
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", $"Could not start {service}: {CoreUtils.FormatException(e)}");
                }
            }
            // The list is cleared and saved even if some starts failed, so each pending restart is
            // attempted only once.
            startup.StartServers.Clear();
            startupConfig.Save(startup);

            // Rows are ordered by the numeric value of the server type, which groups servers of
            // the same type together.
            foreach (var section in sections.OrderBy(x=>x.Value.Type))
            {
                var server = section.Value.CreateServer(section.Key);
                var service = _services.FirstOrDefault(x => string.Equals(x.ServiceName, section.Key));
                table.LoadRow(server);
            }

            // The table is handed to the grid before the monitor starts, so the first display does
            // not wait on any service probes.
            action.Invoke(table, null);

            // Later reloads skip this, so the loop keeps polling the rows of the table built by
            // the call that started it.
            if (_monitor == null)
            {
                _monitor = Task.Run(() =>
                {
                    // Each pass first decides whether certificate testing is on, then checks every
                    // row. A failure in one row is logged and the loop moves on, and the loop
                    // pauses one second between passes.
                    while (!cancel.Token.IsCancellationRequested)
                    {
                        try
                        {
                        // Security probing happens only while a certificate engine service is
                        // installed and running; otherwise every security entry is cleared below.
                        var testcertificates = false;

                        // `DoAdd` offers the certificate engine only when none exists, so the
                        // first match is the only one.
                        var certificateserver = table.Rows.FirstOrDefault(x => x.Get<Server, ServerType>(x => x.Type) == ServerType.CertificateEngine);

                        if (certificateserver != null)
                        {
                            var key = certificateserver.Get<Server, string>(x => x.Key);
                            var service = GetService(key);
                            if (service != null)
                            {
                                service.Refresh();
                                if (service.Status == ServiceControllerStatus.Running)
                                {
                                    testcertificates = true;
                                }
                            }
                        }

                        // Each row refreshes its service status and, when testing is on and the
                        // service runs, probes its security. A redraw is requested only if the
                        // status or the security flag changed.
                        foreach (var row in table.Rows)
                        {
                            try
                            {
                            bool refreshui = false;

                            var key = row.Get<Server, string>(x => x.Key);
                            var service = GetService(key);
                            if (service != null)
                            {

                                // A key not seen before yields the default status value 0, which
                                // matches no real status. The first pass therefore always marks
                                // the row for redraw.
                                _serviceStatuses.TryGetValue(key, out var oldstatus);

                                service.Refresh();

                                _serviceStatuses[key] = service.Status;

                                if (_serviceStatuses[key] != oldstatus) refreshui = true;

                                // Only running database and web servers are probed; other types
                                // keep no security entry while running.
                                if (testcertificates && _serviceStatuses[key] == ServiceControllerStatus.Running)
                                {
                                    var type = row.Get<Server, ServerType>(x => x.Type);

                                    if (type == ServerType.Database)
                                    {
                                        _secureConnections.TryGetValue(key, out var oldsecure);

                                        // Just try to connect the pipe of the Database service. If connected, it will determine if using https

                                        if (!_pipemonitors.TryGetValue(key, out var pipe))
                                        {
                                            // The pipe is stored even if `Connect` fails. Later
                                            // passes reuse it and just check `IsConnected`, so no
                                            // new pipe is created for this key.
                                            pipe = new RpcClientPipeTransport(DatabaseServerProperties.GetPipeName(key, true));

                                            pipe.Connect();

                                            _pipemonitors[key] = pipe;
                                        }

                                       
                                        // An unconnected pipe gives null info, which the next line
                                        // records as insecure.
                                        var info = pipe.IsConnected()?pipe.Send<RpcInfoCommand, RpcInfoParameters, RpcInfoResult>(new RpcInfoParameters()).Info:null;
                                        
                                        _secureConnections[key] = info?.IsHTTPS??false;
                                        
                                        refreshui = refreshui || (_secureConnections[key] != oldsecure);
                                    }
                                    else if (type == ServerType.Web)
                                    {
                                        // The web server's listen port is taken from its stored
                                        // properties to build the probe address on first use.
                                        var properties = row.ToObject<Server>().Properties as WebServerProperties;

                                        _secureConnections.TryGetValue(key, out var oldsecure);

                                        // Just try to connect the web service. If connected, it will determine if using https
                                        
                                        if (!_webmonitors.TryGetValue(key, out var monitor))
                                        {
                                            // The probe always uses HTTPS on the loopback address.
                                            // A server that only speaks plain HTTP makes the
                                            // request fail, and that failure is what marks it
                                            // insecure.
                                            monitor = new HttpClient()
                                            {
                                                BaseAddress = new Uri($"https://127.0.0.1:{properties.ListenPort}")
                                            };
                                            
                                            _webmonitors[key] = monitor;
                                        }

                                        try
                                        {
                                            // `GetAsync` does not throw for error status codes, so
                                            // any HTTP response, even a 404, over a successful TLS
                                            // connection counts as secure.
                                            monitor.GetAsync("/").Wait();

                                            _secureConnections[key] = true;
                                        }
                                        catch (Exception)
                                        {
                                            _secureConnections[key] = false;
                                        }

                                        refreshui = refreshui || (_secureConnections[key] != oldsecure);
                                    }
                                }
                                else
                                {
                                    // A row that had a security entry but no longer qualifies for
                                    // probing is redrawn once, so its lock icon disappears.
                                    refreshui = refreshui || _secureConnections.ContainsKey(key);
                                    _secureConnections.Remove(key);
                                }

                                if (refreshui)
                                {
                                    Dispatcher.Invoke(() =>
                                    {
                                        // `ActionColumns[1]` is the security column added second
                                        // in the constructor. It is shown on the left while a
                                        // certificate engine runs and hidden otherwise, and it is
                                        // only moved when its position actually changes.
                                        if (testcertificates &&
                                            ActionColumns[1].Position != DynamicActionColumnPosition.Left)
                                        {
                                            ActionColumns[1].Position = DynamicActionColumnPosition.Left;
                                        }
                                        else if (!testcertificates &&
                                                 ActionColumns[1].Position != DynamicActionColumnPosition.Hidden)
                                        {
                                            ActionColumns[1].Position = DynamicActionColumnPosition.Hidden;
                                        }

                                        // The layout is refreshed without reloading data, because
                                        // the polling thread's table must stay the same object it
                                        // is iterating.
                                        Refresh(true, false);

                                        InvalidateRow(row);
                                    });
                                }
                            }
                            }
                            catch (Exception ex)
                            {
                                Logger.Send(LogType.Error, "", CoreUtils.FormatException(ex));
                            }
                        }
                        }
                        catch (Exception e)
                        {
                            Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
                        }

                        Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                    }
                }, cancel.Token);
            }
        }

        /// <summary>
        /// Reads the server's settings afresh from its configuration section, so the returned
        /// object reflects what is saved, not the row's cached values.
        /// </summary>
        public override Server LoadItem(CoreRow row)
        {
            string key = row.Get<Server, string>(x => x.Key);
            var settings = PRSService.GetConfiguration(key).Load();
            return settings.CreateServer(key);
        }

        /// <summary>
        /// Picks the first name not taken by any installed Windows service or configured server, e.g. PRSDatabase, then
        /// PRSDatabase_1, PRSDatabase_2.
        /// </summary>
        private string CreateKey(ServerType type)
        {
            // Both the installed services and the configured sections are checked, so a new key
            // clashes neither with an existing server nor with a leftover service of the same
            // name.
            var services = ServiceController.GetServices();
            var sections = PRSService.GetConfiguration().LoadAll();
            var key = $"PRS{type.ToString()}";
            var index = 1;
            while (services.Any(x => string.Equals(key, x.ServiceName)) || sections.ContainsKey(key))
            {
                key = $"PRS{type.ToString()}_{index++}";
            }

            return key;
        }

        /// <summary>
        /// Adds one entry to the "add server" context menu. The menu item's `Tag` carries the
        /// properties type to instantiate when it is clicked.
        /// </summary>
        private void CreateMenu(ContextMenu parent, string header, ServerType server, Type properties)
        {
            var menuItem = new MenuItem();
            menuItem.Header = header;
            menuItem.Tag = properties;
            menuItem.Icon = new Image
            {
                Source = _typeimages[server]
            };
            menuItem.IsCheckable = false;
            menuItem.Click += (o, e) =>
            {
                // A fresh properties object is created on each click, so cancelling the editor
                // discards it without affecting later attempts.
                var serverProperties = Activator.CreateInstance((o as MenuItem)?.Tag as Type) as ServerProperties;
                // New servers always open editable. Only after OK is a key generated and the item
                // saved, which also installs its Windows service through `ReconfigureService`.
                if (EditProperties(properties, serverProperties, true))
                {
                    var item = CreateItem();
                    item.Key = CreateKey(serverProperties.Type());
                    item.Type = serverProperties.Type();
                    item.Properties = serverProperties;
                    SaveItem(item);
                    Refresh(false, true);
                }
            };
            parent.Items.Add(menuItem);
        }

        /// <summary>
        /// Shows a context menu of server types to add. Auto Discovery and the HTTPS Certificate
        /// Engine are left out once one of each exists, so each can appear at most once.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit=false)
        {
            var parent = new ContextMenu();
            CreateMenu(parent, "Database", ServerType.Database, typeof(DatabaseServerProperties));
            CreateMenu(parent, "GPS Connector", ServerType.GPS, typeof(GPSServerProperties));
            if (!Data.Rows.Any(r => r.Get<Server, ServerType>(c => c.Type) ==
                                    ServerType.AutoDiscovery))
                CreateMenu(parent, "Auto Discovery", ServerType.AutoDiscovery, typeof(AutoDiscoveryServerProperties));
            CreateMenu(parent, "Scheduler", ServerType.Scheduler, typeof(ScheduleServerProperties));
            CreateMenu(parent, "Web Service", ServerType.Web, typeof(WebServerProperties));
            if (!Data.Rows.Any(r => r.Get<Server, ServerType>(c => c.Type) == ServerType.CertificateEngine))
                CreateMenu(parent, "HTTPS Certificate Engine", ServerType.CertificateEngine,
                    typeof(CertificateEngineProperties));

            // Opening the menu returns at once; the actual add happens in the menu item's click
            // handler.
            parent.IsOpen = true;
        }

        /// <summary>
        /// Opens the first selected server's properties. They are editable only when its service is
        /// missing or stopped, otherwise they are shown read-only, and on OK they are saved and the
        /// grid reloads.
        /// </summary>
        protected override void DoEdit()
        {
            if (!SelectedRows.Any()) return;
            
            var server = LoadItem(SelectedRows.First());
            var service = GetService(server.Key);
            var serviceEnabled = (service == null || service.Status == ServiceControllerStatus.Stopped);
            if (EditProperties(server.Properties.GetType(), server.Properties, serviceEnabled))
            {
                // The row name follows the name entered in the properties.
                server.Name = server.Properties.Name;
                SaveItem(server);
                Refresh(false, true);
            }
        }

        /// <summary>
        /// Saves the type and the serialized properties under the server key, then brings the
        /// Windows service in line with them.
        /// </summary>
        public override void SaveItem(Server item)
        {
            var db = new ServerSettings
            {
                Type = item.Type,
                Properties = Serialization.Serialize(item.Properties)
            };
            PRSService.GetConfiguration(item.Key).Save(db);

            // Runs on every save, but `ReconfigureService` returns early when neither the display
            // name nor the username changed.
            ReconfigureService(item);
        }

        /// <summary>
        /// True when the computed display name differs from the installed one, which includes the
        /// case of no installed service (null), or when the properties record an original username
        /// that differs from the current one.
        /// </summary>
        private bool isServiceChanged(Server server, ServiceController service, string newDisplayName)
        {
            return newDisplayName != service?.DisplayName ||
                   (server.Properties.HasOriginalValue(x => x.Username) &&
                    server.Properties.GetOriginalValue(x => x.Username) != server.Properties.Username);
        }

        /// <summary>
        /// Deletion is refused for the whole batch if any selected server has an installed service
        /// that is not fully stopped.
        /// </summary>
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            var canDelete = true;

            foreach (var row in rows)
            {
                var key = row.Get<Server, string>(x => x.Key);

                var service = GetService(key);
                if (service != null && service.Status != ServiceControllerStatus.Stopped)
                {
                    canDelete = false;
                }
            }

            return canDelete;
        }

        /// <summary>
        /// For each row: forgets the service, deletes the configuration section, removes the
        /// certificate file for a certificate engine, and uninstalls the Windows service.
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            foreach (var row in rows)
            {
                var key = row.Get<Server, string>(x => x.Key);

                // The bag is rebuilt without this key and swapped in, so the polling thread stops
                // finding the service before it is uninstalled.
                Interlocked.Exchange(ref _services,
                    new ConcurrentBag<ServiceController>(_services.Where(x => !string.Equals(x.ServiceName, key))));

                PRSService.GetConfiguration(key).Delete();

                // The certificate file is shared, so it is deleted only when the certificate
                // engine itself is removed, and only if the file exists.
                if (row.Get<Server, ServerType>(x => x.Type) == ServerType.CertificateEngine &&
                    File.Exists(CertificateEngine.CertificateFile))
                {
                    File.Delete(CertificateEngine.CertificateFile);
                }

                PRSServiceInstaller.UninstallService(key);
            }
        }

        /// <summary>
        /// For the database-server lookup, the choices always come from every server row in the
        /// grid rather than the items passed in. This lets editors that pass an empty array still
        /// list the database servers.
        /// </summary>
        protected override void DefineLookups(ILookupEditorControl sender, Server[] items, bool async = true)
        {
            // All other lookups fall through to the base behaviour with the caller's items.
            if (sender.EditorDefinition is ComboLookupEditor lookup &&
                lookup.Type == typeof(DatabaseServerLookupGenerator))
            {
                base.DefineLookups(sender, Data.Rows.Select(x => (Server)x.ToObject<Server>()).ToArray(), true);
            }
            else
            {
                base.DefineLookups(sender, items, async);
            }
        }


        private readonly Button _channelButton;
        private readonly Button _statusButton;
        private readonly Button _recoveryButton;

        /// <summary>
        /// Number of open users of the current RPC connection. Blocking actions release their use
        /// when they return, and non-blocking windows when they close.
        /// </summary>
        private int currentServerUsers = 0;
        /// <summary>
        /// These two fields are never assigned anywhere in this class.
        /// </summary>
        private string currentServerURL;
        private int? currentServerPort = null;
        private string currentServerName;

        /// <summary>
        /// Starts the recovery utility found by the constructor and does not wait for it.
        /// </summary>
        private bool LaunchRecovery(Button button, CoreRow[] rows)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(BaseDirectory(), "PRSRecovery", "PRSRecovery.exe")));

            return false;
        }

        /// <summary>
        /// Edits the local auto-update settings through an editable copy, and writes them back only
        /// when the dialog returns OK.
        /// </summary>
        private bool EditUpdateChannel_Click(Button arg1, CoreRow[] arg2)
        {
            var settings = new LocalConfiguration<AutoUpdateSettings>().Load();

            var editableSettings = settings.ToEditable();

            var editor = new DynamicEditorForm(typeof(EditableAutoUpdateSettings), null,
                new DynamicEditorButtons { new DynamicEditorButton("", Lucide.circle_help, null, (o, e) => base.ShowHelp("Automatic_Updates")) },
                null, false)
            {
                // Uses `PropertyEditor_OnDefineEditor` so the `Elevated` setting gets no editor,
                // and passes an empty server array because lookups are filled from the grid rows
                // in `DefineLookups`.
                OnDefineEditor = PropertyEditor_OnDefineEditor,
                OnDefineLookups = sender => DefineLookups(sender, new Server[] { }, true),
                Items = [editableSettings]
            };

            if (editor.ShowDialog() == true)
            {
                settings.FromEditable(editableSettings);
                new LocalConfiguration<AutoUpdateSettings>().Save(settings);
            }
            return false;
        }

        /// <summary>
        /// Every column other than `Elevated` gets a clone of the normal editor, or null when no
        /// editor exists.
        /// </summary>
        private BaseEditor PropertyEditor_OnDefineEditor(object item, DynamicGridColumn column)
        {
            if (string.Equals(column.ColumnName, nameof(AutoUpdateSettings.Elevated)))
            {
                return new NullEditor();
            }
            return GetEditor(item, column)?.CloneEditor();
        }

        /// <summary>
        /// Installs the Windows service for a server with no service yet, or changes the existing
        /// one. It runs only when the display name or the account username changed, and install or
        /// change errors are shown in a message box rather than thrown.
        /// </summary>
        private void ReconfigureService(Server item)
        {
            var service = GetService(item.Key);
            var displayName = $"PRS - {item.Properties.Name}";
            var username = item.Properties.Username;
            
            // Example: an installed service shown as "PRS - Main" with an unchanged username
            // returns here when the name is still "Main".
            if (!isServiceChanged(item, service, displayName))
                return;

            string password = null;

            // A password is asked for only when a username is set; cancelling the dialog passes a
            // null password.
            if (!string.IsNullOrWhiteSpace(username))
            {
                var passwordDialog = new PasswordDialog($"Enter password for {username}");
                var result = passwordDialog.ShowDialog();

                if (result == true)
                {
                    password = passwordDialog.Password;
                }
                else
                {
                    password = null;
                }
            }
            else
            {
                // A blank or whitespace username is passed as null.
                username = null;
            }

            // `service` comes from `_services`, so a service installed outside that set is treated
            // as missing and an install is attempted.
            if (service == null)
            {
                try
                {
                    using var wc = new WaitCursor();
                    PRSServiceInstaller.InstallService(item.Key, item.Properties.Name, displayName, username, password);
                }
                catch (Exception e)
                {
                    MessageBox.Show($"Error Installing {item.Key}: {e.Message}");
                }
            }
            else
            {
                try
                {
                    using var wc = new WaitCursor();
                    PRSServiceInstaller.ChangeService(item.Key, item.Properties.Name, displayName, username, password);
                }
                catch (Exception e)
                {
                    MessageBox.Show($"Error Configuring {item.Key}: {e.Message}");
                }
            }
        }


        /// <summary>
        /// Shows the properties editor for one server and returns true only when the user confirms.
        /// A false `enabled` opens it read-only. Database servers get an extra SMS provider page
        /// and email-settings editing.
        /// </summary>
        public bool EditProperties(Type type, ServerProperties item, bool enabled)
        {
            var pages = new DynamicEditorPages();
            // Only database servers carry SMS provider settings, so only they get that page.
            if (type == typeof(DatabaseServerProperties))
                pages.Add(new Forms.SMSProviderGrid());
            
            // The help button opens a help page whose name is built from the properties type name:
            // its camel-case words are split and joined with underscores.
            var buttons = new DynamicEditorButtons
            {
                {
                    "", Lucide.circle_help, item, (object o, ServerProperties e) =>
                        Process.Start(new ProcessStartInfo($"https://vendor.example/wiki/index.php/{type.Name.SplitCamelCase().Replace(" ", "_")}") { UseShellExecute = true })
                }
            };

            var propertyEditor = new DynamicEditorForm(type, pages, buttons);
            // For database servers, saving calls `UnloadEditorPages` with both argument values, so
            // the extra SMS provider page is also unloaded on save.
            if (type == typeof(DatabaseServerProperties))
            {
                propertyEditor.OnSaveItem += (o, e) =>
                {
                    propertyEditor.UnloadEditorPages(false);
                    propertyEditor.UnloadEditorPages(true);
                };
            }

            propertyEditor.OnFormCustomiseEditor += PropertyEditor_OnFormCustomiseEditor;
            propertyEditor.ReadOnly = !enabled;
            // Lookups are defined with an empty item array, since `DefineLookups` fills the
            // database-server lookup from the grid rows.
            propertyEditor.OnDefineLookups += sender =>
            {
                DefineLookups(sender, new Server[] { }, true);
            };
            propertyEditor.Items = new BaseObject[] { item };
            return propertyEditor.ShowDialog() == true;
        }

        /// <summary>
        /// On a database server's `EmailType` lookup it adds an "Edit" button that opens the
        /// current email provider's settings in a grid editor.
        /// </summary>
        private void PropertyEditor_OnFormCustomiseEditor(IDynamicEditorForm sender, object[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (items[0].GetType() == typeof(DatabaseServerProperties) && column.ColumnName == "EmailType" && editor is EnumLookupEditor lookup)
            {
                var DummyButton = new EditorButton(items[0] as DatabaseServerProperties, "Edit", 50, (o, item) =>
                {
                    var serverprop = item as DatabaseServerProperties;
                    if (serverprop == null) return;
                    var obj = serverprop.GetEmailProperties() as BaseObject;
                    // The email settings object is edited through a list grid built for its
                    // runtime type, and is written back only when that edit is confirmed.
                    if (DynamicGridUtils.CreateDynamicGrid(typeof(DynamicItemsListGrid<>), obj.GetType()).EditItems(new object[] { obj }, null, false))
                    {
                        serverprop.SetEmailProperties(obj);
                        // The editor value is set again after the write-back so that the form
                        // shows the possibly changed email type.
                        sender.SetEditorValue(column.ColumnName, serverprop.EmailType);
                    }
                },
                false);
                lookup.Buttons = new EditorButton[] {DummyButton};
            }
        }

        /// <summary>
        /// A null row (the header) shows the check icon. Otherwise the service status is cast to
        /// int and mapped through `_stateimages`, with 0 meaning not installed. For example,
        /// Running (4) gives the check icon.
        /// </summary>
        private ImageSource StateImage(CoreRow arg)
        {
            if (arg == null) return Lucide.check_circle;

            var key = arg.Get<Server, string>(c => c.Key);
            var service = GetService(key);
            // `service.Status` is the last refreshed value; the polling loop refreshes it once a
            // second.
            var state = service == null ? 0 : (int)service.Status;

            return _stateimages[state];
        }

        /// <summary>
        /// Shows the service status name, or "Not Installed" when no matching service exists.
        /// </summary>
        private FrameworkElement StateToolTip(DynamicActionColumn arg1, CoreRow arg2)
        {
            if (arg2 == null) return null;

            var key = arg2.Get<Server, string>(c => c.Key);
            var service = GetService(key);

            return arg1.TextToolTip(service != null ? $"Current State: {service.Status.ToString()}" : "Not Installed");
        }

        private FrameworkElement MenuToolTip(DynamicActionColumn arg1, CoreRow arg2)
        {
            if (arg2 == null) return null;

            return arg1.TextToolTip("Server Options");
        }

        /// <summary>
        /// Toggles the service from its current state: Running is stopped, Stopped is started after
        /// a port check, and Paused is continued, each on a worker thread. Pending states only show
        /// a message. It returns true after queueing a task, and false when the service is missing,
        /// a port clashes or the state is pending.
        /// </summary>
        private bool StateAction(CoreRow arg)
        {
            if (arg == null) return false;

            var key = arg.Get<Server, string>(c => c.Key);
            var service = GetService(arg.Get<Server, string>(c => c.Key));

            if (service is null)
            {
                MessageBox.Show("Cannot find Service - is it installed?");
                return false;
            }

            Task task = null;

            // The stop runs off the UI thread because it can block; the grid is refreshed on the
            // dispatcher once it finishes.
            if (service.Status == ServiceControllerStatus.Running)
            {
                task = Task.Run(() =>
                {
                    service.Stop();

                    Dispatcher.Invoke(() =>
                    {
                        Refresh(false, false);
                    });
                });
            }
            else if (service.Status == ServiceControllerStatus.Stopped)
            {
                // Start should block trying to start ports that are currently in use.

                var runningServices = _services.Where(x => new[] {ServiceControllerStatus.StartPending, ServiceControllerStatus.Running}.Contains(x.Status)).ToList();
                
                // Every running or start-pending service's stored properties are read as
                // `DatabaseServerProperties` to collect `Port` values, and the next statement
                // collects their `RPCPort` values.
                var runningPorts = runningServices.Select(x =>
                    Serialization.Deserialize<DatabaseServerProperties>(PRSService.GetConfiguration(x.ServiceName).Load().Properties).Port).ToList();

                var runningPorts2 = runningServices.Select(x =>
                    Serialization.Deserialize<DatabaseServerProperties>(PRSService.GetConfiguration(x.ServiceName).Load().Properties).RPCPort).ToList();

                var databaseServerProperties = Serialization.Deserialize<DatabaseServerProperties>(PRSService.GetConfiguration(key).Load().Properties);

                // A non-zero `Port` or `RPCPort` of this server that equals either port of a
                // running server blocks the start. For example, if the running server has Port
                // 8000 and RPCPort 8001, a server with Port 0 and RPCPort 8001 is refused.
                if (databaseServerProperties.Port != 0 && (runningPorts.Contains(databaseServerProperties.Port) || runningPorts2.Contains(databaseServerProperties.Port)) || 
                    databaseServerProperties.RPCPort != 0 && (runningPorts.Contains(databaseServerProperties.RPCPort) || runningPorts2.Contains(databaseServerProperties.RPCPort)))
                {
                    // The message shows `Port` when it is non-zero, otherwise `RPCPort`, even if
                    // only the `RPCPort` clashed. In the example above it shows 8001.
                    var port = databaseServerProperties.Port != 0 ? databaseServerProperties.Port : databaseServerProperties.RPCPort;

                    MessageBox.Show($"Cannot start database - conflicting port number: ({port})");
                    return false;
                }
                
                
                task = Task.Run(() =>
                {
                    service.Start();

                    Dispatcher.Invoke(() =>
                    {
                        Refresh(false, false);
                    });
                });

                // The console opens right away, while the start is still running on the worker
                // thread.
                StartConsole(arg, key);
            }
            else if (service.Status == ServiceControllerStatus.Paused)
            {
                task = Task.Run(() =>
                {
                    service.Continue();

                    Dispatcher.Invoke(() =>
                    {
                        Refresh(false, false);
                    });
                });
            }
            else
            {
                MessageBox.Show($"Invalid Service State ({service.Status.ToString()})");
                return false;
            }

            // Runs on the UI context captured here. If the task faulted, it shows the deepest
            // available message, then uninstalls the service and reloads the grid.
            task?.ContinueWith(e =>
            {
                // `Task.Exception` is an `AggregateException`, so its inner exception is the error
                // the service call actually threw.
                if (e.Exception?.InnerException is Exception inner)
                {
                    if (inner.InnerException != null)
                    {
                        MessageBox.Show($"Error while running service:\n{inner.InnerException.Message}");
                    }
                    else
                    {
                        MessageBox.Show($"Error while running service:\n{inner.Message}");
                    }

                    PRSServiceInstaller.UninstallService(arg.Get<Server, string>(x => x.Key));
                    Refresh(false, true);
                }
            },TaskScheduler.FromCurrentSynchronizationContext());

            return true;
        }

        /// <summary>
        /// Sends a stop to every service that was last seen running, each on its own task, and
        /// returns without waiting for any of them.
        /// </summary>
        public void StopAll()
        {
            var services = _services.ToArray();

            foreach (var service in services)
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Task.Run(() =>
                    {
                        service.Stop();
                    });
                }
            }
        }

        /// <summary>
        /// A null row gets a help icon; otherwise the icon is looked up in `_typeimages` by server
        /// type.
        /// </summary>
        private ImageSource TypeImage(CoreRow arg)
        {
            if (arg == null) return Lucide.circle_help;

            var type = arg.Get<Server, ServerType>(c => c.Type);
            return _typeimages[type];
        }

        private FrameworkElement TypeToolTip(DynamicActionColumn arg1, CoreRow arg2)
        {
            if (arg2 == null) return null;

            return arg1.TextToolTip(
                $"{arg2.Get<Server, ServerType>(c => c.Type).ToString()} Service\nName: {arg2.Get<Server, string>(c => c.Key)}");
        }

        /// <summary>
        /// Shows a console icon only while the service is start-pending (2) or running (4);
        /// otherwise the cell is blank.
        /// </summary>
        private ImageSource ConsoleImage(CoreRow arg)
        {
            if (arg == null) return Lucide.locate_fixed;

            var key = arg.Get<Server, string>(c => c.Key);
            var service = GetService(key);
            var state = service == null ? 0 : (int)service.Status;

            if (state == 2 || state == 4) return Lucide.locate_fixed;

            return null;
        }

        /// <summary>
        /// Opens a console for a start-pending or running service, and returns false.
        /// </summary>
        private bool ConsoleAction(CoreRow arg)
        {
            if (arg == null) return false;

            var key = arg.Get<Server, string>(c => c.Key);
            var service = GetService(key);
            var state = service == null ? 0 : (int)service.Status;

            if (state == 2 || state == 4) StartConsole(arg, key);

            return false;
        }

        /// <summary>
        /// Open console windows by server key, each with the slot number used to stagger its
        /// position on screen.
        /// </summary>
        private Dictionary<string, Tuple<ServerConsole, int>> _consoles = new();

        /// <summary>
        /// Opens a console window for the service and places it beside the main window, in the
        /// lowest free slot.
        /// </summary>
        private void StartConsole(CoreRow arg, string key)
        {
            // Cheap short-circuit - if we already have a console, don't recreate it.
            if (_consoles.ContainsKey(key))
                return;
            
            var name = arg.Get<Server, string>(c => c.Name);

            var console = new ServerConsole(key, key + " - " + name, true);

            var window = Window.GetWindow(this);

            var position = 0;
            // Takes the lowest slot no open console uses. Example: consoles in slots 0 and 2 give
            // slot 1.
            while (_consoles.Any(x => x.Value.Item2 == position))
                position++;

            _consoles[key] = new Tuple<ServerConsole, int>(console, position);

            // Each slot shifts the window 50 pixels down and right. Slot 0 sits 2 pixels right of
            // the main window's right edge, with the main window's height.
            console.Top = window.Top + (position * 50);
            console.Left = window.Left + window.Width + 2 + (position * 50);
            console.Height = window.Height;

            // Closing frees the console's entry and slot, so a later console can reuse the slot
            // and the menu's console item is enabled again.
            console.Closing += (o, e) =>
            {
                var c = o as ServerConsole;
                if (_consoles.ContainsKey(c.ServiceName)) _consoles.Remove(c.ServiceName);
            };

            console.Show();
        }

        /// <summary>
        /// Closes the console for the key if one is open; its `Closing` handler then removes the
        /// entry.
        /// </summary>
        private void StopConsole(string key)
        {
            if (!_consoles.ContainsKey(key)) return;

            _consoles[key].Item1.Close();
        }

        /// <summary>
        /// Sends a GET to `/classes` with a 20-second timeout. It is true only for a 200 response
        /// with no transport error; any other status or an exception gives false.
        /// </summary>
        private bool IsDatabaseServerRunning(string url, int port)
        {
            var client = new RestClient($"{url}:{port}");

            var request = new RestRequest("/classes", Method.Get)
                { Timeout = TimeSpan.FromSeconds(20) };
            try
            {
                var response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK && response.ErrorException == null)
                    return true;
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Opens the server's database file directly through the SQLite provider and a local
        /// client, then runs the action. Any failure, including a row that is not a database
        /// server, is logged and shown in a message box.
        /// </summary>
        private void ConfigureLocalDatabase(CoreRow row, Action action)
        {
            try
            {
                if (row == null)
                    throw new Exception("No Row Selected!");

                var server = LoadItem(row);

                if (server == null)
                    throw new Exception("Unable to load Server!");

                var properties = server.Properties as DatabaseServerProperties;

                if (properties == null)
                    throw new Exception("Unable to Load Properties!");

                // The provider is set up again only when none is set, it is not SQLite, or it
                // points at a different file. Repeat calls for the same file skip straight to the
                // action.
                if (!DbFactory.IsProviderSet ||
                    DbFactory.ProviderFactory is not SQLiteProviderFactory factory ||
                    factory.URL != properties.FileName)
                {
                    // Switches the whole client factory to local clients, which replaces any RPC
                    // connection set up by `ConfigureIPCServer`.
                    ClientFactory.SetClientType(typeof(LocalClient<>), Platform.Server, CoreUtils.GetVersion(),
                        Array.Empty<object>());

                    // Store discovery and provider start run under a modal progress dialog, since
                    // scanning the loaded assemblies can be slow.
                    Progress.ShowModal("Configuring database", progress =>
                    {
                        // Every concrete, non-generic class in the loaded assemblies that
                        // implements `IStore` is registered as a store.
                        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
                            myType => myType.IsClass && !myType.IsAbstract && !myType.IsGenericType &&
                                      myType.GetInterfaces().Contains(typeof(IStore))).ToArray();

                        DbFactory.DefaultStore = typeof(Selnoto.Stores.BaseStore<>);

                        DbFactory.ProviderFactory = new SQLiteProviderFactory(properties.FileName);

                        DbFactory.Start();

                        CoreUtils.GoogleAPIKey = properties.GoogleAPIKey;

                        PurchaseOrder.PONumberPrefix = properties.PurchaseOrderPrefix;

                        Job.JobNumberPrefix = properties.JobPrefix;
                    });
                }

                // Runs whether or not setup was needed.
                action();
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Points the client at the database server that getKey names for the row's server, over
        /// that server's RPC pipe, then runs action. A blocking action gives the connection back when
        /// it returns; the window of a non-blocking one does so when it closes. Another database
        /// server can't be opened while windows of the current one are still open.
        /// </summary>
        private void ConfigureIPCServer<TProperties>(CoreRow row, Func<TProperties, string> getKey, Action action, bool blocking)
            where TProperties : ServerProperties
        {
            try
            {
                if (row == null)
                    throw new Exception("No Row Selected!");

                if (LoadItem(row)?.Properties is not TProperties properties)
                    throw new Exception("Unable to Load Properties!");

                var key = getKey(properties);
                // The connection is rebuilt when a different server is asked for, or when the
                // client factory is no longer on RPC clients, for example after
                // `ConfigureLocalDatabase`.
                if (!string.Equals(key, currentServerName) || ClientFactory.ClientType != typeof(RpcClient<>))
                {
                    // Changing servers while `currentServerUsers` is above zero would pull the
                    // connection from under open windows, so it is refused.
                    if (currentServerUsers > 0)
                        throw new Exception($"Please close the windows of {currentServerName} first.");

                    // The pipe name comes from the target key, which is the database server's key
                    // for database rows and the properties' `Server` value for scheduler and web
                    // rows.
                    var transport = new RpcClientPipeTransport(DatabaseServerProperties.GetPipeName(key, true));
                    if (!transport.Connect())
                        throw new Exception($"Unable to connect to {key}!");
                    ClientFactory.SetClientType(typeof(RpcClient<>), Platform.Server, CoreUtils.GetVersion(), transport);
                    // The bypass is set only the first time a connection is made, while
                    // `currentServerName` is still null.
                    if (currentServerName == null)
                        ClientFactory.SetBypass();
                    currentServerName = key;
                }

                // The count is raised before the action, so a non-blocking window that later
                // decrements it on close stays balanced.
                currentServerUsers++;
                try
                {
                    action();
                }
                finally
                {
                    // Non-blocking callers must decrement the count themselves when their window
                    // closes, as the web editors do.
                    if (blocking)
                        currentServerUsers--;
                }
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Refreshes the row's service status. It returns true only if the service is running;
        /// otherwise it tells the user to start the database or server first.
        /// </summary>
        private bool CheckServerRunning(CoreRow row)
        {
            if (row == null)
                return false;

            var service = GetService(row.Get<Server, string>(x => x.Key));

            try
            {
                // A refresh failure is logged only, and the check then uses the status last read.
                service?.Refresh();
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
            }
            
            if (service != null && service.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            // Also reached when no service is installed for the row.
            MessageBox.Show(row.Get<Server, ServerType>(x => x.Type) == ServerType.Database
                ? "Please start database first."
                : "Please start server first.");
            return false;
        }

        /// <summary>
        /// Opens the license renewal form for the database file, over an RPC connection to this
        /// database server, after checking that the service runs.
        /// </summary>
        private bool UpdateDatabaseLicense(CoreRow selectedrow)
        {
            if (!CheckServerRunning(selectedrow))
                return false;

            // Database rows reach their own server, so the key comes from the row and the
            // properties argument is ignored.
            ConfigureIPCServer<DatabaseServerProperties>(selectedrow, x => selectedrow.Get<Server, string>(x=>x.Key), () =>
            {

                (new LicenseRenewalForm(((selectedrow.Get<Server, ServerProperties>(x => x.Properties) as DatabaseServerProperties)?.FileName) ?? "")).ShowDialog();

            }, true);

            return false;
        }

        /// <summary>
        /// Asks the running server where its logs are, through a pipe named after the key with "M"
        /// appended, then opens the log search dialog.
        /// </summary>
        private bool SearchLogFiles(CoreRow selectedrow)
        {
            if (!CheckServerRunning(selectedrow))
                return false;

            var folder = "";
            if (selectedrow != null)
                folder = new RpcClientPipeTransport(selectedrow.Get<Server, string>(x => x.Key) + "M").Send<LogFolderCommand, LogFolderParameters, LogFolderResult>(new LogFolderParameters()).Folder;

            LogSearcher logsearcherclass = new();
            logsearcherViewModel.Folder = folder;
            logsearcherclass.ShowDialog();

            return false; // Disable Refresh
        }

        /// <summary>
        /// Deletions are managed against the database file directly through
        /// `ConfigureLocalDatabase`, though the service must still be running.
        /// </summary>
        private bool ManageDeletions(CoreRow row)
        {
            if (!CheckServerRunning(row))
                return false;

            ConfigureLocalDatabase(row, () => { new Forms.DeletionsWindow().ShowDialog(); });

            return false;
        }
        
        /// <summary>
        /// Converts the server's database file to version 9 using its stored properties. The
        /// service state is not checked first.
        /// </summary>
        private bool UpdateDatabaseFile(CoreRow row)
        {
            var item = LoadItem(row);

            UpdateDatabaseFiles.UpdateDatabaseFileToV9(item.Properties as DatabaseServerProperties);

            return false;
        }

        /// <summary>
        /// Edits the custom properties stored in this database server over RPC, grouped by "Class".
        /// </summary>
        private bool EditCustomFields(CoreRow selectedrow)
        {
            if (!CheckServerRunning(selectedrow))
                return false;

            ConfigureIPCServer<DatabaseServerProperties>(selectedrow, x => selectedrow.Get<Server, string>(x=>x.Key), () =>
            {
                (new MasterList(typeof(CustomProperty), "Class")).ShowDialog();
            }, true);

            return false;
        }

        /// <summary>
        /// Edits the database scripts over RPC, grouped by "Section".
        /// </summary>
        private bool EditDatabaseScripts(CoreRow selectedrow)
        {
            if (!CheckServerRunning(selectedrow))
                return false;

            ConfigureIPCServer<DatabaseServerProperties>(selectedrow, x =>selectedrow.Get<Server, string>(x=>x.Key),() =>
            {
                (new MasterList(typeof(Script), "Section")).ShowDialog();
            }, true);

            return false;
        }

        /// <summary>
        /// A scheduler has no database of its own, so it connects to the database server named in
        /// its `Server` property. There is no running check for the scheduler itself.
        /// </summary>
        private bool EditScheduledScripts(CoreRow selectedrow)
        {
            ConfigureIPCServer<ScheduleServerProperties>(selectedrow, x => x.Server, () =>
            {
                (new MasterList(typeof(ScheduledScript), "", null, true, typeof(ScheduledScriptsGrid))).ShowDialog();
            }, true);

            return false;
        }
        
        /// <summary>
        /// Opens the web template list for the database server behind this web server. The window
        /// is modeless, so the connection use ends when it closes rather than when this method
        /// returns.
        /// </summary>
        private bool EditWebTemplates(CoreRow selectedRow)
        {
            ConfigureIPCServer<WebServerProperties>(selectedRow, x => x.Server, () =>
            {
                var window =(new MasterList(typeof(WebTemplate),"DataModel", ""));
                // Balances the increment in `ConfigureIPCServer`; without it the connection could
                // never be switched to another server.
                window.Closed += (e, args) => currentServerUsers--;
                window.Show();
            }, false);

            return false;
        }

        private bool EditWebStyles(CoreRow selectedRow)
        {
            ConfigureIPCServer<WebServerProperties>(selectedRow, x => x.Server, () =>
            {
                var window =(new MasterList(typeof(WebStyle),"Code", ""));
                window.Closed += (e, args) => currentServerUsers--;
                window.Show();
            }, false);

            return false;
        }
        
        private bool EditWebDocuments(CoreRow selectedRow)
        {
            ConfigureIPCServer<WebServerProperties>(selectedRow, x => x.Server, () =>
            {
                var window = (new MasterList(typeof(WebDocument),"Code", ""));
                window.Closed += (e, args) => currentServerUsers--;
                window.Show();
            }, false);

            return false;
        }

        /// <summary>
        /// Edits the global web settings stored in the web server's database, as a blocking dialog;
        /// they are saved only on OK.
        /// </summary>
        private bool PRSMobileSettings(CoreRow selectedrow)
        {
            ConfigureIPCServer<WebServerProperties>(selectedrow, x => x.Server, () =>
            {
                var editor = new DynamicEditorForm(typeof(WebSettings), null, null, null, false);
                // The settings are loaded inside the action, after the client factory points at
                // the right database server.
                var item = new GlobalConfiguration<WebSettings>().Load();

                editor.Items = [item];
                if (editor.ShowDialog() == true)
                {
                    new GlobalConfiguration<WebSettings>().Save(item);
                }
            }, true);

            return false;
        }
        
        /// <summary>
        /// Collects the domain names of every certificate engine and shows the status window for
        /// all other servers against those domains.
        /// </summary>
        private bool ShowServiceStatus(Button arg1, CoreRow[] arg2)
        {
            var domains = new List<string>();

            // Each certificate engine's stored properties are loaded fresh and parsed for their
            // domain names.
            foreach (var server in Data.Rows.Where(row => row.Get<Server, ServerType>(c=>c.Type) == ServerType.CertificateEngine).Select(row => LoadItem(row)))
            {
                if (server.Properties is CertificateEngineProperties engine)
                {
                    domains.AddRange(engine.ParseDomainNames());
                }
            }

            // With no certificate engine, or none listing domains, the status check falls back to
            // "localhost".
            if (!domains.Any())
            {
                domains.Add("localhost");
            }
            
            
            // Evaluated lazily, so `LoadItem` runs for these rows only when the status window
            // enumerates them.
            var servers = Data.Rows.Where(row => row.Get<Server, ServerType>(c=>c.Type) != ServerType.CertificateEngine)
                .Select(row => LoadItem(row));

            var statusWindow = new ServiceStatus(domains, servers);
            
            statusWindow.ShowDialog();

            return false;
        }
    }
}
