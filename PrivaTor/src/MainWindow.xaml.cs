/*
 * Sets up the main window and manages its connection to the database. The constructor picks a
 * client type from the database settings: an in-process server, a remote server over WebSocket or
 * REST, or a local server reached through a named pipe. It then builds the UI. If the transport
 * did not connect, it loops through a connection-failed dialog. Next it applies the server's
 * theme, checks for updates, registers classes and scripts under a modal progress window, and logs
 * in, trying automatic login first and then asking the user. When the transport closes, a modal
 * reconnection window runs while retries happen in the background. When a data request comes back
 * unauthenticated, the user is logged out. `_transport`, `DatabaseType` and `_loggingOut` are the
 * state these paths share.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

using AvalonDock.Layout.Serialization;
using Selnoto.Classes;
using Selnoto.TaskScheduler.Shared;
using Selnoto.Stores;
using Fluent;
using H.Pipes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;
using ObmeLor.WPF;
using ObmeLor.WPF.Themes;

using NAudio.Wave;

using PRS.Shared;

using WindowsShortcutFactory;
using Lucide = PRS.Shared.Lucide;


namespace PrivaTor
{
    using Forms;

    using PrivaTor.DockPanels.Chat;

    using PRSServer;

    using Login = ObmeLor.Core.Login;
    
    using WebSocket = System.Net.WebSockets.WebSocket;

    public partial class MainWindow : IPanelHostControl
    {
        /// <summary>
        /// Margin in device-independent units that `WrapRibbonIcon` puts on every side of a ribbon
        /// icon.
        /// </summary>
        private const double RibbonIconMargin = 5;

        private WaveIn? _audio;
        private bool _audioMuted;
        private MemoryStream? _audioStream;

        private static PipeServer<string>? _client;

        private readonly Dictionary<DateTime, Stream> _bitmaps = new();
        private DesktopConsole? _console;

        private Dictionary<DateTime, Tuple<System.Drawing.Rectangle, string>> _notes = new();

        private DispatcherTimer? _recorder;

        private Process? _recordingnotes;
        
        private int _screenheight = 720;

        private int _screenleft;
        private int _screentop;

        private int _screenwidth = 1280;

        private readonly Dictionary<Guid, SecondaryWindow?> SecondaryWindows = new();
        /// <summary>
        /// Set only for the WebSocket and named-pipe modes. It stays null for the in-process server
        /// and for REST, so `Reconnect` and the upload connectivity check both treat those modes as
        /// having no transport.
        /// </summary>
        private IRpcClientTransport? _transport;

        private CoreTable? _timesheets;


        #region Properties

        private DailyActivityHistory ActivityHistory;

        private List<FrameworkElement> CurrentModules = new();
        private RibbonTabItem? CurrentTab;
        private Fluent.Button? CurrentButton;

        /// <summary>
        /// Copied from the database settings at construction. It chooses the client type, which
        /// modes start the local database and scheduler, and what
        /// `GetDatabaseConnectionDescription` returns.
        /// </summary>
        private DatabaseType DatabaseType;

        private readonly int FRAMES_PER_SECOND = 10;

        private readonly Dictionary<int, int> messages = new();

        /// <summary>
        /// Created disabled with a two-minute interval. Nothing in the constructor starts it, so
        /// `Notifications_Tick` runs only after something else enables the timer.
        /// </summary>
        private readonly DispatcherTimer NotificationsWatchDog;
        private DateTime pausestarted = DateTime.MinValue;

        /// <summary>
        /// Runs on a five-minute interval. It is started only after a valid login in in-process
        /// server mode.
        /// </summary>
        private readonly Scheduler scheduler = new() { Interval = new TimeSpan(0, 5, 0) };

        private Login? station = new() { StationID = Guid.NewGuid().ToString() };

        private TimeSpan totalpauses = new();

        private readonly int VIDEO_HEIGHT = 1080;

        private readonly int VIDEO_WIDTH = 1920;
        
        /// <summary>
        /// Assigned first thing in the constructor. `ApplyColorScheme` relies on this when it
        /// dereferences it with the null-forgiving operator.
        /// </summary>
        private PanelHost? PanelHost;

        #endregion
        
        /// <summary>
        /// Win32 user32 imports for bringing a window to the foreground, attaching one thread's
        /// input to another and reading the active window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetForegroundWindow(IntPtr hWnd);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Set while a forced logout runs on the UI thread. It stops further unauthenticated
        /// request errors from queueing another logout.
        /// </summary>
        private bool _loggingOut;

        private Dictionary<Guid, List<Fluent.Button>> _dashboardImages = new();

        private Dictionary<string, List<Dashboard>> _dashboards;

        private bool _hoverScrollWired = false;
        private DispatcherTimer? _hoverScrollTimer;
        private int _hoverScrollDir;

        private NullConverter<Visibility>? _vis;
        private TrackingKanbanFilterItemComponent? _trackingKanbanFilterComponent;
        private System.Windows.Controls.ContextMenu? _trackingKanbanMenu;
        private System.Windows.Controls.MenuItem? _trackingKanbanFilterMenu;
        private Assignment? _kanbantrackingassignment;
        private CoreFilterDefinitions? _kanbanTrackingFilter;

        /// <summary>
        /// Returns null for a null source, so callers can pass optional icons straight through.
        /// Otherwise the image is scaled uniformly inside a `RibbonIconMargin` border.
        /// </summary>
        private static Image? WrapRibbonIcon(ImageSource? source) =>
            source == null ? null : new Image { Source = source, Margin = new Thickness(RibbonIconMargin), Stretch = Stretch.Uniform };

        /// <summary>
        /// Order matters: the client type must be set before any `Client&lt;T&gt;` is created,
        /// `InitializeComponent` must run before named controls are used, and class registration
        /// must finish before login.
        /// </summary>
        public MainWindow()
        {
            {
                PanelHost = new PanelHost(this);
                
                // Starts disabled. Enabling it is left to later code, so constructing the window
                // starts no polling.
                NotificationsWatchDog = new DispatcherTimer { IsEnabled = false };
                NotificationsWatchDog.Tick += Notifications_Tick;
                NotificationsWatchDog.Interval = new TimeSpan(0, 2, 0);
                
                // Registered before any connection exists, so notifications pushed by the server
                // are routed to `ReceiveNotification` from the first connection onward.
                ClientFactory.PushHandlers.AddHandler<Selnoto.Classes.Notification>(ReceiveNotification);
                
                ClientFactory.RegisterMailer(EmailType.IMAP, typeof(ObmeLor.Mail.IMAPMailer));
                ClientFactory.RegisterMailer(EmailType.Exchange, typeof(ObmeLor.Mail.ExchangeMailer));

                // The handler ignores the log type and user ID it is given. Every entry is logged
                // as a plain message under the current `ClientFactory.UserID`.
                ClientFactory.OnLog += (type, userid, message, parameters) =>
                    Logger.Send(LogType.Message, ClientFactory.UserID, message, parameters);
                ClientFactory.OnRequestError += ClientFactory_OnRequestError;
                
                HotKeyManager.Initialize();
                HotKeyManager.RegisterHotKey(Key.F1, ShowHelp);
                
                Logger.Send(LogType.Message, "", "Connecting to server");
                
                var settings = App.DatabaseSettings;
                DatabaseType = settings.DatabaseType;


                bool connectionSucceeded = false;
                // Each case must leave `connectionSucceeded` set and `ClientFactory` configured.
                // The in-process server needs no network, so it counts as connected at once and
                // also copies the colour scheme and logo to `DbFactory`.
                switch (DatabaseType)
                {
                    case DatabaseType.Server:
                    {
                        
                        ClientFactory.SetClientType(
                            typeof(LocalClient<>),
                            Platform.Desktop,
                            CoreUtils.GetVersion());


                        DbFactory.ColorScheme = App.DatabaseSettings.ColorScheme;
                        DbFactory.Logo = App.DatabaseSettings.Logo;
                        connectionSucceeded = true;
                            
                        break;
                    }
                    
                    case DatabaseType.Remote:
                        // WebSocket connections get close, exception and open handlers before
                        // `Connect`. This means a drop during or after the first connect reaches
                        // `TransportConnectionLost`.
                        if (App.DatabaseSettings.Protocol == SerializerProtocol.WebSocket)
                        {
                            _transport = new RpcClientWebSocketTransport(App.DatabaseSettings.URLs);
                            _transport.OnClose += TransportConnectionLost;
                            _transport.OnException += Transport_OnException;
                            _transport.OnOpen += Transport_OnOpen;
                            connectionSucceeded = _transport.Connect();
                            ClientFactory.SetClientType(
                                typeof(RpcClient<>),
                                Platform.Desktop,
                                CoreUtils.GetVersion(),
                                _transport
                            );
                        }

                        else
                        {
                            // The value returned by `Ping` becomes the REST client's URL
                            // parameter. `connectionSucceeded` is set to true whatever the ping
                            // found, so REST mode never enters the connection-failed dialog here.
                            var url = RestClient<User>.Ping(App.DatabaseSettings.URLs, out _);
                            ClientFactory.SetClientType(
                                typeof(RestClient<>),
                                Platform.Desktop,
                                CoreUtils.GetVersion(),
                                url,
                                true
                            );
                            connectionSucceeded = true;

                        }

                        break;

                    case DatabaseType.Local:

                        // The pipe name is derived from the configured local server name. Only the
                        // close event is wired for this transport.
                        var pipename = DatabaseServerProperties.GetPipeName(App.DatabaseSettings.LocalServerName, true);
                        _transport = new RpcClientPipeTransport(pipename);
                        _transport.OnClose += TransportConnectionLost;
                        connectionSucceeded = _transport.Connect();
                        ClientFactory.SetClientType(
                            typeof(RpcClient<>),
                            Platform.Desktop,
                            CoreUtils.GetVersion(),
                            _transport
                        );

                        break;

                    // An unknown database type throws out of the constructor, so the window is
                    // never shown.
                    default:
                        throw new Exception($"Invalid database type {DatabaseType}");
                }

            
                // Runs after the client type is chosen and before any named element is used, such
                // as `ConsoleStatus`, `ProfileName`, `URL` and `BackgroundUploadStatus`.
                InitializeComponent();
                
                // `Ok` means a later reconnect succeeded and startup continues. `Quit` and
                // `Restart` close the window and return early, leaving the rest of the setup
                // undone. `Restart` also sets `App.ShouldRestart` before closing.
                if (!connectionSucceeded)
                {
                    switch (DoConnectionFailed())
                    {
                        case ConnectionFailedResult.Ok:
                            break;
                        case ConnectionFailedResult.Quit:
                            Close();
                            return;
                        case ConnectionFailedResult.Restart:
                            App.ShouldRestart = true;
                            Close();
                            return;
                    }
                }
                

                // Default colour and splash image are set first. If the `Info` call below fails at
                // any point, whatever it had applied by then stays in place.
                ThemeManager.BaseColor = Colors.CornflowerBlue;
                Progress.DisplayImage = PrivaTor.Resources.splash_small.AsBitmapImage();

                // Exceptions are swallowed so a failed `Info` call does not stop startup.
                // `DatabaseID` is assigned before the colour is parsed, so an unparseable colour
                // string still leaves the database ID set.
                try
                {
                    var client = new Client<User>();
                    var info = client.Info();
                    ClientFactory.DatabaseID = info.DatabaseID;
                    ThemeManager.BaseColor = (Color)ColorConverter.ConvertFromString(info.ColorScheme)!;
                    // The splash is replaced only when the server returns a non-empty logo byte
                    // array.
                    if (info.Logo != null && info.Logo.Any())
                        using (var mem = new MemoryStream(info.Logo))
                            Progress.DisplayImage = new System.Drawing.Bitmap(mem).AsBitmapImage();
                }
                catch
                {
                }

                ConsoleStatus.Source = Lucide.terminal;
                SelectTask.Source = Lucide.chevron_up;

                // The profile is uppercased before being compared with `DEFAULT`. A profile of
                // "default" gives the fixed product title. "Sales" gives "Sales (Release …)". A
                // null profile yields " (Release …)" with a leading space.
                Title = $"{(string.Equals(App.Profile?.ToUpper(), "DEFAULT") ? "PRS Desktop" : App.Profile)} (Release {CoreUtils.GetVersion()})";

                Logger.Send(LogType.Message, "", "Checking for updates");

                // When an update is found, the window closes and construction stops before any
                // class registration or login.
                if (SupportUtils.CheckForUpdates())
                {
                    Logger.Send(LogType.Message, "", "Update found, closing application.");
                    Close();
                    return;
                }

                // Captured by the progress lambda so that a failure to open the database can be
                // reported after the modal progress window has closed.
                Exception? startupException = null;

                ValidationStatus? loginStatus = null;

                Progress.ShowModal("Loading PRS",
                    progress =>
                    {
                        // Both hooks check the `CanDesignReports` permission each time they are
                        // called, so the check reflects whoever is logged in at that moment.
                        DynamicGridUtils.PreviewReport = (t,m) => ReportUtils.PreviewReport(t, m, false, Security.IsAllowed<CanDesignReports>());
                        DynamicGridUtils.PrintMenu = (e,s, m, p) => ReportUtils.PrintMenu(e, s, m, Security.IsAllowed<CanDesignReports>(), p);
                        ImportFactory.Register(typeof(ExcelImporter<>), "Excel File", "Excel Files (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm");
                        ImportFactory.Register(typeof(CustomImporter<>), "Custom", "All Files (*.*)|*.*");
                        FormUtils.Register();

                        // The upload-status callback posts to the dispatcher, so it can be raised
                        // from any thread. The connectivity check reports false whenever there is
                        // no transport.
                        DigitalFormDocumentFactory.Init(new WpfDigitalFormDocumentHandler(
                            b => Dispatcher.BeginInvoke(() => BackgroundUploadStatus.Visibility = b ? Visibility.Visible : Visibility.Hidden), 
                            () => _transport?.IsConnected() ?? false
                        ));
                        DigitalFormDocumentFactory.Run();
                        
                        Logger.Send(LogType.Message, "", "Registering Classes");
                        progress.Report("Registering Classes");

                        // The three registrations do not depend on each other, so they run in
                        // parallel and `WaitAll` blocks until all have finished. An exception in
                        // any of them comes out of `WaitAll` as an `AggregateException`, which
                        // this lambda does not catch.
                        Task.WaitAll(
                            Task.Run(() =>
                            {
                                CoreUtils.RegisterClasses(typeof(TaskGrid).Assembly);
                                CoreUtils.RegisterClasses();
                                SelnotoUtils.RegisterClasses();
                                StoreUtils.RegisterClasses();
                                PRSSharedUtils.RegisterClasses();
                                WPFUtils.RegisterClasses();
                                ReportUtils.RegisterClasses();
                                ConfigurationUtils.RegisterClasses();
                                CoreUtils.RegisterClasses(typeof(ObmeLor.Poster.MYOB.MYOBCompanyFileEditorControl).Assembly);
                            }),
                            Task.Run(() =>
                            {
                                // The extra assemblies are added before `Initialize`, so scripts
                                // can reference editor and WPF control types.
                                ObmeLor.Scripting.ScriptDocument.DefaultAssemblies.AddRange(new Assembly[]
                                {
                                    Assembly.Load("RoslynPad.Roslyn.Windows"),
                                    Assembly.Load("RoslynPad.Editor.Windows"),
                                    typeof(Control).Assembly,
                                    typeof(MessageBox).Assembly,
                                    typeof(SolidColorBrush).Assembly
                                });
                                ObmeLor.Scripting.ScriptDocument.Initialize();
                            }),
                            Task.Run(DatabaseUpdateScripts.RegisterScripts)
                        );

                        Logger.Send(LogType.Message, "", "Configuring Application");

                        progress.Report("Configuring Application");
                        // Runs only after every assembly's classes are registered, because module
                        // setup may look up those types.
                        RegisterModules(progress);

                        // Only the in-process server mode opens a database file. A failure is
                        // wrapped with the file name, message and stack trace and stored instead
                        // of thrown, so the progress window closes normally.
                        if (DatabaseType == DatabaseType.Server)
                        {
                            progress.Report("Starting local database...");
                            try
                            {
                                StartLocalDatabase(progress);
                            }
                            catch (Exception e)
                            {
                                startupException = new Exception(
                                    $"Unable to open database ({App.DatabaseSettings.FileName})\n\n{e.Message}\n\n{e.StackTrace}");
                            }
                        }
                    }
                );
                // Automatic login is skipped if the database failed to open. `TryAutoLogin` is
                // marshalled to the UI thread, and a successful result loads the user's setup
                // under a second progress window.
                if (startupException == null && App.DatabaseSettings.Autologin)
                    try
                    {
                        Logger.Send(LogType.Message, "", "Logging in");
                        Dispatcher.Invoke(() => loginStatus = TryAutoLogin());

                        if (loginStatus == ValidationStatus.Valid)
                            Progress.ShowModal("Loading PRS", progress => AfterLogin(progress));
                    }
                    catch (Exception e)
                    {
                        startupException = e;
                    }


                // The error is shown, but startup continues into the interactive login below.
                if (startupException != null)
                {
                    MessageWindow.ShowError("Error during startup.", startupException, "Error");
                }

                // This runs when automatic login was skipped, failed or threw. If the interactive
                // login succeeds, `AfterLogin` runs without a progress reporter. Otherwise the
                // main screen is configured in its logged-out state.
                if (loginStatus != ValidationStatus.Valid)
                {
                    Logger.Send(LogType.Message, "", "Logging in");

                    loginStatus = DoLogin();
                    if (loginStatus == ValidationStatus.Valid)
                    {
                        AfterLogin(null);
                    }
                    else
                    {
                        ConfigureMainScreen(null);
                    }
                }

                ProfileName.Content = App.Profile;

                URL.Content = GetDatabaseConnectionDescription();

                // The scheduler starts only for a logged-in user in in-process server mode. It
                // runs inside a progress window so the start is visible.
                if (loginStatus == ValidationStatus.Valid && DatabaseType == DatabaseType.Server)
                {
                    Progress.ShowModal("Starting Scheduler",
                        progress =>
                        {
                            scheduler.Start();
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Builds the connection text shown in the status bar. For remote mode, it is the first
        /// client parameter when `ClientFactory.Parameters` is an object array whose first element
        /// is a string. For the in-process server it is the database file name, and for a local
        /// server it is the server name. Any other case gives an empty string.
        /// </summary>
        private string GetDatabaseConnectionDescription()
        {
            switch (DatabaseType)
            {
                case DatabaseType.Remote:
                    if (ClientFactory.Parameters is object[] parameters)
                    {
                        return parameters.FirstOrDefault() as string ?? "";
                    }

                    break;
                case DatabaseType.Server:
                    return App.DatabaseSettings?.FileName ?? "";
                case DatabaseType.Local:
                    return App.DatabaseSettings?.LocalServerName ?? "";
            }

            return "";
        }


        /// <summary>
        /// Reuses the existing transport, so it cannot pick up changed connection settings. Without
        /// a transport it logs an error and returns true, which ends the retry loop in
        /// `DoConnectionFailed`.
        /// </summary>
        private bool Reconnect()
        {
            if (_transport != null)
            {
                return _transport.Connect();
            }

            Logger.Send(LogType.Error, ClientFactory.UserID, "Trying to reconnect without a transport set.");
            return true;
        }

        /// <summary>
        /// Shows the connection-failed dialog again after every unsuccessful reconnect, until
        /// `Reconnect` reports success or the user quits. For example, if the user opens the
        /// configuration, gets `RestartRequired` and answers No, a reconnect is tried with the old
        /// transport, and the dialog reappears if it fails.
        /// </summary>
        private ConnectionFailedResult DoConnectionFailed()
        {
            bool success = false;
            while(!success)
            {
                var connectionFailedWindow = new PrivaTor.Forms.ConnectionFailed();
                connectionFailedWindow.ShowDialog();
                bool shouldCloseWindow = false;
                switch (connectionFailedWindow.Result)
                {
                    case ConnectionFailedWindowResult.OpenDatabaseConfiguration:
                        var configurationResult = ShowDatabaseConfiguration();
                        switch (configurationResult)
                        {
                            // Answering Yes ends the loop straight away without another reconnect
                            // attempt. The constructor then flags a restart and closes.
                            case DatabaseConfigurationResult.RestartRequired:
                                if (MessageBox.Show("A restart is required to apply these changes. Do you wish to restart now?", "Restart?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    return ConnectionFailedResult.Restart;
                                }
                                shouldCloseWindow = true;
                                break;
                            case DatabaseConfigurationResult.RestartNotRequired:
                                shouldCloseWindow = true;
                                break;
                            case DatabaseConfigurationResult.Cancel:
                                shouldCloseWindow = true;
                                break;
                            default:
                                throw new Exception($"Invalid enum result {configurationResult}");
                        }
                        break;
                    case ConnectionFailedWindowResult.RetryConnection:
                        shouldCloseWindow = true;
                        break;
                    case ConnectionFailedWindowResult.Quit:
                        return ConnectionFailedResult.Quit;
                    // An unrecognised dialog result throws rather than looping forever.
                    default:
                        throw new Exception($"Invalid enum result {connectionFailedWindow.Result}");
                    
                }

                if (!shouldCloseWindow)
                {
                    return ConnectionFailedResult.Quit;
                }

                // Every path that reaches here (retry, or any configuration outcome short of an
                // accepted restart) tries the connection again.
                success = Reconnect();
            }
            return ConnectionFailedResult.Ok;
        }

        /// <summary>
        /// Only logs. No state changes when the connection opens.
        /// </summary>
        private void Transport_OnOpen(IRpcTransport transport, RpcTransportOpenArgs e)
        {
            Logger.Send(LogType.Message, ClientFactory.UserID, "Connection opened");
        }
        
        /// <summary>
        /// Logs the formatted exception. Recovery is left to the close handler.
        /// </summary>
        private void Transport_OnException(IRpcTransport transport, RpcTransportExceptionArgs e)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID,
                $"Error in connection: {CoreUtils.FormatException(e.Exception)}");
        }
        
        /// <summary>
        /// Can be raised off the UI thread, so all UI work is marshalled through
        /// `Dispatcher.Invoke`. A modal reconnection window blocks the UI while a background task
        /// keeps retrying. If the task ends without a connection, whether through cancellation or
        /// failure, the main window closes.
        /// </summary>
        private void TransportConnectionLost(IRpcTransport transport, RpcTransportCloseArgs e)
        {
            Logger.Send(LogType.Message, ClientFactory.UserID, "Connection lost");

            if (transport is IRpcClientTransport client)
            {
                
                Dispatcher.Invoke(() =>
                {
                    var reconnection = new ReconnectionWindow();
                    var tokenSource = new CancellationTokenSource();
                    // Cancelling the reconnection window cancels the token, so the retry loop
                    // exits at its next check and the work reports failure.
                    reconnection.OnCancelled = () => { tokenSource.Cancel(); };

                    var ct = tokenSource.Token;

                    var work = () =>
                    {
                        try
                        {
                            var start = DateTime.Now;
                            // Retries back to back until the client reports it is connected or
                            // cancellation is requested. Each attempt logs the time elapsed since
                            // the first, in hours and minutes.
                            while (!client.IsConnected() && !ct.IsCancellationRequested)
                            {
                                try
                                {
                                    Logger.Send(LogType.Error, ClientFactory.UserID,
                                        $"Reconnecting - ({DateTime.Now - start:hh\\:mm})");
                                    if (client.Connect(ct))
                                    {
                                        break;
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Send(LogType.Error, ClientFactory.UserID, $"Reconnect Failed: {e.Message}");
                                    // This specific exception text means the socket is already
                                    // connected, so the loop stops retrying and relies on the
                                    // `IsConnected` check below.
                                    if (e.Message.StartsWith(
                                            "The socket is connected, you needn't connect again!"))
                                    {
                                        break;
                                    }
                                }
                            }

                            
                            // After reconnecting, the existing session ID is validated again so
                            // later requests run under the same session.
                            if (client.IsConnected())
                            {
                                Logger.Send(LogType.Message, ClientFactory.UserID, "Reconnected");
                                ClientFactory.Validate(ClientFactory.SessionID);
                                Logger.Send(LogType.Message, ClientFactory.UserID, "Validated");

                                return true;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Send(LogType.Error, ClientFactory.UserID, $"Reconnect Failed: {e.Message}");
                        }

                        return false;
                    };

                    var task = Task.Run(() =>
                    {
                        var result = work();

                        // Uses `InvokeAsync` because the UI thread is inside `ShowDialog` at this
                        // point. The dialog's message loop processes the close request.
                        Dispatcher.InvokeAsync(() => { reconnection.Close(); });

                        return result;
                    }, ct);

                    reconnection.ShowDialog();

                    // Read after the dialog has closed, which is once the work has finished. A
                    // false result, whether from cancellation or failure, closes the main window.
                    if (!task.Result)
                    {
                        Close();
                    }

                });
            }
        }

        /// <summary>
        /// Only unauthenticated errors from data requests (the `RequestMethod` values from `Query`
        /// through `DeleteMultiple`) force a logout. The range check depends on the enum's declared
        /// order.
        /// </summary>
        private void ClientFactory_OnRequestError(RequestException e)
        {
            if (e.Status == StatusCode.Unauthenticated)
            {
                if (e.Method >= RequestMethod.Query && e.Method <= RequestMethod.DeleteMultiple && !_loggingOut)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        // The flag stays set while `Logout` runs. The `finally` block clears it
                        // even if `Logout` throws, so later errors can trigger a logout again.
                        _loggingOut = true;
                        try
                        {
                            Logout(null, true);
                        }
                        finally
                        {
                            _loggingOut = false;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Falls back to cornflower blue when the configured colour string is missing or cannot be
        /// parsed. The theme's brushes are then copied to the grid defaults, and the ribbon and
        /// panel host are refreshed to use them.
        /// </summary>
        private void ApplyColorScheme()
        {
            Color color;
            try
            {
                color = (Color)ColorConverter.ConvertFromString(App.DatabaseSettings.ColorScheme)!;
            }
            catch
            {
                color = Colors.CornflowerBlue;
            }

            ThemeManager.BaseColor = color;
            DynamicGridUtils.SelectionBackground = ThemeManager.SelectionBackgroundBrush;
            DynamicGridUtils.SelectionForeground = ThemeManager.SelectionForegroundBrush;
            DynamicGridUtils.FilterBackground = ThemeManager.FilterBackgroundBrush;
            DynamicGridUtils.FilterForeground = ThemeManager.FilterForegroundBrush;
            UpdateRibbonColors();
            PanelHost!.Refresh();
        }

        /// <summary>
        /// True when the user can view at least one of equipment, jobs, timesheets or GPS trackers.
        /// </summary>
        private bool CanViewMaps =>
            Security.CanView<Equipment>()
            || Security.CanView<Job>()
            || Security.CanView<TimeSheet>()
            || Security.CanView<GPSTracker>();
    }
}
