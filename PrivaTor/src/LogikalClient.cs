/*
 * Sends requests from the desktop application to a separate helper process over a named pipe and
 * turns each reply into a typed response object. One shared instance starts the helper on first
 * use unless a simulator marker file exists, then connects without waiting. Send tags every
 * message with a new Guid, registers a wait handle and blocks until the receive handler stores the
 * matching reply, or until a timeout or disconnect releases it; each live reply is also saved to a
 * per-method file that simulator mode replays. Initialize yields the path that Connect takes, and
 * only Login sets Ready to true, which every data call checks before sending. Bill-of-material and
 * elevation replies carry an SQLite database that is written to a temp file, queried with
 * configured SQL to fill typed lists, and optionally exported to Excel.
 */
using Selnoto.Classes;
using H.Formatters;
using H.Pipes;
using H.Pipes.Args;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Formatters;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Newtonsoft.Json;
using PrivaTor.Integrations.Logikal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using StringComparer = System.StringComparer;

namespace PrivaTor
{
    /// <summary>
    /// Holds the pipe client, the table of pending requests and the login state for the whole
    /// process, so every caller goes through the single Instance and shares all three.
    /// </summary>
    public class LogikalClient : IDisposable
    {
        /// <summary>
        /// The static initializer runs the private constructor the first time the type is touched.
        /// That first access can therefore launch the helper process or show a message box.
        /// </summary>
        public static LogikalClient Instance { get; } = new LogikalClient();
        
        /// <summary>
        /// Assigned only at the end of the constructor. If the helper executable is not found, the
        /// constructor returns early and this stays null; Send checks for that before anything
        /// else.
        /// </summary>
        private readonly PipeClient<LogikalMessage> _client;
        /// <summary>
        /// One wait handle per outstanding message ID. Send registers the handle before writing the
        /// message, so a reply that arrives at once still finds its entry. The disconnect handler
        /// releases every handle listed here.
        /// </summary>
        private ConcurrentDictionary<Guid, ManualResetEventSlim> Events = new ConcurrentDictionary<Guid, ManualResetEventSlim>();
        /// <summary>
        /// Replies parked by message ID between their arrival on the pipe thread and their pickup
        /// in GetResult. Only IDs already present in Events are stored; replies for any other ID
        /// are dropped.
        /// </summary>
        private ConcurrentDictionary<Guid, LogikalMessage> Responses = new ConcurrentDictionary<Guid, LogikalMessage>();
        /// <summary>
        /// Loaded in the constructor and reloaded by Initialize. Supplies the SQL queries, the
        /// measurement formulas, the style filter and the design report option used during
        /// extraction.
        /// </summary>
        public LogikalSettings Settings { get; private set; }

        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, so a request waits up to five minutes for its reply unless a
        /// caller passes a different timeout.
        /// </summary>
        private const int DefaultRequestTimeout = 5 * 60 * 1000;
        /// <summary>
        /// 15 * 1000 = 15000 ms, the longest Send waits for the pipe to connect before it gives up
        /// with an error response.
        /// </summary>
        private const int ConnectTimeout = 15 * 1000;

        /// <summary>
        /// Drive code picked by the last Initialize, in the form "D\LIVE". It is passed to the
        /// selection dialog as the current choice and compared with the new choice to detect a
        /// switch of database.
        /// </summary>
        private string? _lastDriveAccessed;

        /// <summary>
        /// Maps the method tag carried by each reply to the concrete response type that FromMessage
        /// deserializes its payload into. A reply whose method has no entry comes back as an
        /// "Invalid Message Method" error, so each new kind of request needs a row here.
        /// </summary>
        private static Dictionary<LogikalMethod, Type> _methods = new Dictionary<LogikalMethod, Type>
        {
            { LogikalMethod.Connect, typeof(LogikalConnectResponse) },
            { LogikalMethod.Login, typeof(LogikalLoginResponse) },
            { LogikalMethod.Logout, typeof(LogikalLogoutResponse) },
            { LogikalMethod.Disconnect, typeof(LogikalDisconnectResponse) },
            { LogikalMethod.ProjectCentres, typeof(LogikalProjectCentresResponse<LogikalProjectCentre, LogikalProject>) },
            { LogikalMethod.Projects, typeof(LogikalProjectsResponse<LogikalProject>) },
            { LogikalMethod.Project, typeof(LogikalProjectResponse<LogikalProject>) },
            { LogikalMethod.Phases, typeof(LogikalPhasesResponse<LogikalPhase>) },
            { LogikalMethod.Elevations, typeof(LogikalElevationSummaryResponse<LogikalElevationSummary>) },
            { LogikalMethod.ElevationDetail, typeof(LogikalElevationDetailResponse<LogikalElevationDetail, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>) },
            { LogikalMethod.BillOfMaterial, typeof(LogikalBOMResponse<LogikalBOM, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>) },
            { LogikalMethod.Error, typeof(LogikalErrorResponse) }
        };
        
        /// <summary>
        /// Set by the Connected handler and reset by the Disconnected handler. Send blocks on it
        /// when the pipe is not yet up.
        /// </summary>
        private readonly ManualResetEventSlim _connected = new ManualResetEventSlim(false);
        
        /// <summary>
        /// Set to true only in Login, either after a successful login reply or at once in simulator
        /// mode. Logout, the Disconnect callback and a change of database in Initialize clear it,
        /// and every data call returns NOTLOGGEDIN while it is false.
        /// </summary>
        public bool Ready { get; private set; } = false;
        
        /// <summary>
        /// One shared instance returned by every data call while not logged in. Each call hands
        /// back the same object, so changing its fields changes what all later callers receive.
        /// </summary>
        private LogikalErrorResponse NOTLOGGEDIN =
            new LogikalErrorResponse { Status = LogikalStatus.NotLoggedIn, Message = "Not Logged In" };

        /// <summary>
        /// Loads the settings, launches the helper executable unless simulator mode is on, then
        /// creates the pipe client and starts connecting without waiting for the result.
        /// </summary>
        private LogikalClient()
        {
            // When this marker file exists the helper is not launched, but the pipe client is
            // still created and wired up below.
            var simulatorFile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            
            Settings =
                new GlobalConfiguration<LogikalSettings>().Load(true);
            
            if (!File.Exists(simulatorFile))
            {
                // Search for PRSLogikal.exe in both root and net472 subdirectories.
                var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                var candidates = new List<string>
                {
                    Path.Combine(baseDir, "PRSLogikal", "PRSLogikal.exe"),
                    Path.Combine(baseDir, "PRSLogikal", "net472", "PRSLogikal.exe"),
                };
                
                string? path = null;
                DateTime latestWrite = DateTime.MinValue;
                foreach (var candidate in candidates)
                {
                    // Candidates that do not exist are skipped, so with neither present path stays
                    // null and the development fallback is used.
                    if (!File.Exists(candidate)) continue;
                    DateTime writeTime;
                    // A write time that cannot be read counts as DateTime.MinValue, so that
                    // candidate loses to any candidate whose time can be read, though it is still
                    // taken if it is the only one found.
                    try { writeTime = File.GetLastWriteTime(candidate); } catch (Exception) { writeTime = DateTime.MinValue; }
                    Logger.Send(LogType.Debug, "", $"Found PRSLogikal.exe at: {candidate} (built {writeTime})");
                    // The first existing candidate is always taken; a later one replaces it only
                    // if it is strictly newer. With equal write times the root-folder copy wins,
                    // and otherwise whichever build is newer wins, for example a fresher net472
                    // build over an older root copy.
                    if (path == null || writeTime > latestWrite)
                    {
                        path = candidate;
                        latestWrite = writeTime;
                    }
                }
                
                if (path == null)
                {
                    // Development fallback
                    path = @"C:\development\praxis\prs\prs.logikal\bin\Debug\net472\prslogikal.exe";
                }

                // If even the fallback path is missing, the user is told and the constructor
                // returns before the pipe client is created. _client then stays null, and every
                // Send returns the "interface was not found" error.
                if (!File.Exists(path!))
                {
                    System.Windows.Forms.MessageBox.Show("Unable to locate PRS/Logikal interface!");
                    return;
                }
                
                // The helper is started minimized and not waited for. Its pipe server may not be
                // listening yet, which is why Send waits on _connected for up to ConnectTimeout.
                Process.Start(
                    new ProcessStartInfo(path)
                    {
                        WindowStyle = ProcessWindowStyle.Minimized
                    }
                );
            }
            
            var pipeName = LogikalPipe.Name();

            Logger.Send(LogType.Debug, "", $"Connecting to pipe: {pipeName}");
            // CoreFormatter handles serialization of LogikalMessage on both write and receive.
            _client = new PipeClient<LogikalMessage>(pipeName, new CoreFormatter<LogikalMessage>());
            // All handlers are attached before ConnectAsync, so the Connected event cannot fire
            // before someone is listening for it.
            _client.Connected += Client_Connected;
            _client.Disconnected += Client_Disconnected;
            _client.MessageReceived += Client_MessageReceived;
            _client.ExceptionOccurred += Client_ExceptionOccurred;
            
            // The returned task is not awaited, so the constructor finishes at once. Requests
            // learn that the pipe is up through _connected, which Client_Connected sets.
            _client.ConnectAsync();

        }        

        /// <summary>
        /// Blocks the calling thread until asynchronous disposal of the pipe client finishes. The
        /// finalizer calls this method too, and the null-conditional keeps it from failing when the
        /// constructor returned before creating the client.
        /// </summary>
        public void Dispose()
        {
            _client?.DisposeAsync().AsTask().Wait();
        }
        
        private void Client_Connected(object? sender, ConnectionEventArgs<LogikalMessage> e)
        {
            Logger.Send(LogType.Debug, "", $"Connected to Pipe: {e.Connection.PipeName}");
            // Releases any Send that is blocked waiting for the connection.
            _connected.Set();
        }

        private void Client_Disconnected(object? sender, ConnectionEventArgs<LogikalMessage> e)
        {
            Logger.Send(LogType.Debug, "", $"Disconnected from Pipe: {e.Connection.PipeName}");
            // Resetting here makes the next Send wait for a fresh connection instead of writing to
            // a dead pipe.
            _connected.Reset();
            foreach (var ev in Events)
            {
                // TryAdd leaves in place a real reply that is already stored for that ID.
                // Otherwise the waiter receives a "Disconnected" error message.
                Responses.TryAdd(ev.Key, LogikalMessage.Error("Disconnected"));
                // Waking every pending request makes each Send return the disconnect error at once
                // instead of waiting out its full timeout.
                ev.Value.Set();
            }
        }
        
        private void Client_ExceptionOccurred(object? sender, ExceptionEventArgs e)
        {
            // Exceptions are only logged. Pending requests are not released here; they still end
            // through a reply, a disconnect or their timeout.
            Logger.Send(LogType.Error, "", $"Exception occured: {e.Exception.Message}");
        }

        /// <summary>
        /// Turns a raw pipe message into the response type registered for its method in _methods.
        /// It never throws: an unknown method, a null or mistyped result, and any exception during
        /// deserialization each become a LogikalErrorResponse with Status Exception and a message
        /// naming the cause.
        /// </summary>
        private LogikalResponse FromMessage(LogikalMessage message)
        {
            try
            {
                LogikalResponse? response = null;
                if (_methods.TryGetValue(message.Method, out var type))
                {
                    // The cast with "as" yields null when the JSON is the literal null or when the
                    // deserialized object is not a LogikalResponse. Both cases fall through to the
                    // "Deserialize Failure" error, which includes the raw payload.
                    response = JsonConvert.DeserializeObject(message.Payload, type) as LogikalResponse;
                    if (response != null) return response;
                    return new LogikalErrorResponse
                        { Status = LogikalStatus.Exception, Message = $"Deserialize Failure: {message.Method}: {message.Payload}" };
                }
                return new LogikalErrorResponse
                    { Status = LogikalStatus.Exception, Message = $"Invalid Message Method: {message.Method}: {message.Payload}"  };
            }
            catch (Exception e)
            {
                // The message carries the exception's stack trace, so the caller sees where
                // deserialization failed.
                return new LogikalErrorResponse
                    { Status = LogikalStatus.Exception, Message = $"Exception Deserializing Response: {e.Message}\n{e.StackTrace}"  };
            }
        }
        
        /// <summary>
        /// Sends one request and blocks the calling thread until the reply arrives, the pipe
        /// disconnects or the timeout expires. Errors come back as response objects rather than
        /// exceptions, except an exception thrown while waiting, which is rethrown after the
        /// progress windows are restored.
        /// </summary>
        public LogikalResponse Send(LogikalRequest request, int timeout = DefaultRequestTimeout)
        {
            // Check for a simulator file, which intercepts requests. 
            var simulatorfile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            // The file is named after the request's method. For example, a request whose Method()
            // is LogikalMethod.Projects maps to "Projects.logikal" in the CoreUtils.GetPath()
            // folder. Simulator mode reads this file, and the live path below writes it.
            var requestfile = Path.Combine(CoreUtils.GetPath(), $"{request.Method()}.logikal");

            // Both files must exist. With the marker present but no recording for this method, or
            // a recording that deserializes to null, the request goes to the live pipe as usual.
            if (File.Exists(simulatorfile) && File.Exists(requestfile))
            {
                var simulated = Serialization.Deserialize<LogikalMessage>(File.ReadAllText(requestfile));
                if (simulated != null)
                {
                    return FromMessage(simulated);
                }
            }
            
            // Null only when the constructor could not find the helper executable and returned
            // early.
            if (_client == null) {
                Logger.Send(LogType.Error, "", "PRSLogikal.exe was not located when PRS Desktop started");
                return new LogikalErrorResponse
                {
                    Status = LogikalStatus.Exception,
                    Message = "The PRS/Logikal interface was not found when PRS Desktop started.\n\nPlease restart PRS Desktop.",
                };
            }
            
            // Send waits only when the pipe is not yet connected. Once connected, later calls skip
            // the wait.
            if (!_connected.IsSet)
            {
                // Allow time for the client to connect
                if (!_connected.Wait(ConnectTimeout))
                {
                    Logger.Send(LogType.Error, "", $"Timed out waiting to connect to pipe {LogikalPipe.Name()}");
                    return new LogikalErrorResponse
                    {
                        Status = LogikalStatus.Exception,
                        Message = "Unable to connect to the PRS/Logikal interface.\n\nPRSLogikal.exe is either not running, or is an older version that is incompatible with this build of PRS Desktop."
                    };
                }
            }
            // A fresh Guid per message is the only link between this request and its reply, which
            // must come back with the same ID.
            var message = new LogikalMessage
            {
                ID = Guid.NewGuid(),
                Method = request.Method(),
                Payload = Serialization.Serialize(request)
            };
                
            // The wait handle is registered before the write. Client_MessageReceived ignores IDs
            // it does not know, so registering afterwards could lose a reply that arrives quickly.
            var ev = Queue(message.ID);
            // The write is not awaited. The wait below ends through the reply, a disconnect or the
            // timeout, whichever comes first.
            _client.WriteAsync(message);
            
            // Temporarily clear Topmost on any progress windows so the Logikal
            // dialog (which can spawn behind WPF windows) can receive focus.
            var progressWindows = ClearProgressTopmost();
            
            LogikalMessage result;
            try
            {
                // The finally block puts the Topmost flags back even if GetResult throws.
                result = GetResult(message.ID, ev, timeout);
            }
            finally
            {
                RestoreProgressTopmost(progressWindows);
            }
            
            var stringResult = Serialization.Serialize(result);
            // Every live result is recorded, including "Timeout" and "Disconnected" error
            // messages, and each call overwrites the previous recording for that method. These
            // files are what the simulator check above replays.
            File.WriteAllText(requestfile, stringResult);

            return FromMessage(result);
        }
        
        /// <summary>
        /// Turns off Topmost on every visible, topmost ProgressForm and returns exactly those
        /// windows, so RestoreProgressTopmost affects no others.
        /// </summary>
        private List<ObmeLor.WPF.ProgressForm> ClearProgressTopmost()
        {
            var _changed = new List<ObmeLor.WPF.ProgressForm>();
            var _application = System.Windows.Application.Current;
            // Without a WPF Application there are no windows to change, and the empty list makes
            // the restore step return at once.
            if (_application == null)
            {
                return _changed;
            }
            // Invoke runs the loop on the UI thread and waits for it, so _changed is complete
            // before it is returned, even when Send runs on a background thread.
            _application.Dispatcher.Invoke(() => {
                foreach (System.Windows.Window _window in _application.Windows)
                {
                    // Windows that are hidden or not topmost are left alone and not recorded, so
                    // the restore step never raises a window that was not topmost before.
                    if (_window is ObmeLor.WPF.ProgressForm _progress && _progress.IsVisible && _progress.Topmost)
                    {
                        _progress.Topmost = false;
                        _changed.Add(_progress);
                    }
                }
            });
            return _changed;
        }
        
        /// <summary>
        /// Puts back Topmost on the windows that ClearProgressTopmost changed.
        /// </summary>
        private void RestoreProgressTopmost(List<ObmeLor.WPF.ProgressForm> changed)
        {
            // With nothing to restore, the dispatcher is not called at all.
            if (changed.Count == 0)
            {
                return;
            }
            var _application = System.Windows.Application.Current;
            if (_application == null)
            {
                return;
            }
            _application.Dispatcher.Invoke(() => {
                foreach (var _progress in changed)
                {
                    // A progress window that closed while the request was pending is no longer
                    // loaded and is skipped.
                    if (_progress.IsLoaded)
                    {
                        _progress.Topmost = true;
                    }
                }
            });
        }

        /// <summary>
        /// Creates an unset wait handle for a message ID and registers it. The indexer replaces any
        /// earlier handle under the same ID.
        /// </summary>
        public ManualResetEventSlim Queue(Guid id)
        {
            ManualResetEventSlim ev = new ManualResetEventSlim();
            Events[id] = ev;
            return ev;
        }

        /// <summary>
        /// Returns the reply for a queued ID, or an error message if none arrives in time. Reply
        /// handling is split between this method and Client_MessageReceived, which stores the reply
        /// and then sets the handle this method waits on.
        /// </summary>
        public LogikalMessage GetResult(Guid id, ManualResetEventSlim ev, int timeout)
        {
            LogikalMessage? result;
            // Checked first for a reply that was stored before the wait began; the event entry is
            // then removed as well.
            if (Responses.TryRemove(id, out result))
            {
                Events.TryRemove(id, out ev);
                return result;
            }
            try
            {
                // The timeout is in milliseconds; Timeout.Infinite (-1) waits forever. When the
                // wait expires, the result is an error message with the text "Timeout".
                if (!ev.Wait(timeout))
                {
                    return LogikalMessage.Error("Timeout");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // The exception is written to the console and rethrown unchanged to Send.
                throw;
            }
            // After the wake-up both entries for the ID are removed. If the handle was set but no
            // reply was stored, the result is an "Unknown" error.
            Responses.TryRemove(id, out result);
            Events.TryRemove(id, out ev);
            return result ?? LogikalMessage.Error("Unknown");
        }
        
        /// <summary>
        /// Runs on the pipe's receive thread. Storing the reply before setting the handle makes the
        /// reply visible to GetResult by the time its wait returns.
        /// </summary>
        private void Client_MessageReceived(object? sender, ConnectionMessageEventArgs<LogikalMessage> e)
        {
            // Replies whose ID has no registered handle are dropped.
            if (Events.TryGetValue(e.Message.ID, out var ev))
            {
                Responses[e.Message.ID] = e.Message;
                ev.Set();
            }
        }

        ~LogikalClient()
        {
            Dispose();
        }
        
        /// <summary>
        /// Finds the running desktop application in the current Windows session, lets the user pick
        /// one installation if several are running, and returns the path of its starter executable.
        /// The returned Path is what callers pass to Connect.
        /// </summary>
        public LogikalResponse Initialize()
        {
            Settings =
                new GlobalConfiguration<LogikalSettings>().Load(true);
            
            var simulatorFile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            if (File.Exists(simulatorFile))
            {
                // In simulator mode no process is searched for, and a placeholder path is
                // returned.
                return new LogikalInitializeResponse { Path = "(simulator)" };
            }
            
            // Starts from the previous choice, which the selection dialog receives through ref as
            // the current value.
            var drivename = _lastDriveAccessed;
            
            // Find logikal installs on the current session. This list may have duplicates, if a
            // database has multiple instances. 
            var sessionid = Process.GetCurrentProcess().SessionId;

            var processes = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                // ProcessName holds no ".exe" extension, and lowering it makes the match
                // case-insensitive.
                var name = process.ProcessName.ToLower();
                if (name.Equals("logikal") || name.Equals("reynapro"))
                {
                    try
                    {
                        // Reading SessionId can throw for some processes; those are logged and
                        // skipped rather than ending the search.
                        if (process.SessionId != sessionid)
                        {
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Debug, "", $"Cannot read session of process [{process.ProcessName}]: {e.Message}");
                        continue;
                    }
                    processes.Add(process);
                }
            }

            // No matching process in this session gives a NotRunning error.
            if (processes.Count == 0)
            {
                return new LogikalErrorResponse
                {
                    Status = LogikalStatus.NotRunning,
                    Message = "Application is not running"
                };
            }
            
            var installations = new List<string>();
            foreach (var process in processes)
            {
                string path;
                try
                {
                    // Reading MainModule can throw for processes this one may not inspect. Those
                    // are skipped, so matching processes may still produce no installations.
                    path = process.MainModule?.FileName ?? "";
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Debug, "", $"Cannot read path of process [{process.ProcessName}] ({process.Id}): {e.Message}");
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // This takes the part of the executable path after the last "ofcas\" and
                    // strips the bin suffix. For example, "d:\ofcas\live\common\bin\logikal.exe"
                    // gives "D\LIVE", which InstallFolder turns into "D:\LIVE". The list is
                    // de-duplicated with a case-insensitive comparison because several instances
                    // can share one database.
                    var drive = path.Substring(0, 1).ToUpper() + "\\" + (path.ToLower().Split(new string[] { "ofcas\\" }, StringSplitOptions.None)
                        .LastOrDefault()?.Replace(@"\common\bin\logikal.exe", "")
                        .Replace(@"\common\bin\reynapro.exe", "")?.ToUpper() ?? "C");
                    // The case-insensitive check keeps one entry per database, which also
                    // guarantees unique keys for the dictionary built below.
                    if (!installations.Contains(drive, StringComparer.OrdinalIgnoreCase)) installations.Add(drive);
                }
            }

            // Matching processes were found, but none of their executable paths could be read.
            if (installations.Count == 0)
            {
                return new LogikalErrorResponse
                {
                    Status = LogikalStatus.NotRunning,
                    Message = "Application is running, but its location could not be determined"
                };
            }

            // Sorting gives the selection dialog a steady order, whatever order the processes were
            // listed in.
            installations.Sort();
            var drives = installations.ToArray();
            Logger.Send(LogType.Debug, "", $"Found {drives.Length} installations in session {sessionid}: [{string.Join("],[", drives)}]");
            // A single installation is taken without asking, even when it differs from the
            // previous choice.
            if (drives.Length == 1)
            {
                drivename = drives[0];
            }
            else
            {
                // Keys are the drive codes and values the readable folders shown to the user; for
                // example "D\LIVE" is listed as "D:\LIVE".
                var driveDict = new Dictionary<string, string>();
                foreach (string drive in drives)
                {
                    driveDict.Add(drive, InstallFolder(drive));
                }
                // The chosen key is written back into drivename. An empty or null value afterwards
                // is treated as a cancel.
                DictionaryRadioEdit.Execute<string>(
                    driveDict,
                    "Select Database",
                    null,
                    ref drivename
                );
            }
            if (string.IsNullOrEmpty(drivename))
            {
                return new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Cancelled by User" };
            }

            // On a change of database, an active session is logged out and disconnected first.
            // Clearing Ready afterwards makes the next Connect and Login contact the helper again.
            // On the first call _lastDriveAccessed is null, so any choice counts as a change, but
            // Ready is already false then.
            if (!Equals(drivename, _lastDriveAccessed))
            {
                if (Ready)
                {
                    Logout();
                    Disconnect();
                }
                Ready = false;
            }
            
            _lastDriveAccessed = drivename;
            
            // For example, a drive code of "D\LIVE" gives "D:\LIVE".
            var installfolder = InstallFolder(drivename);

            // The first starter name is used if it exists in the folder. Otherwise the second name
            // is returned without checking, so the returned path may not exist.
            var apppath = Path.Combine(installfolder, "logikalstarter.exe");
            if (!File.Exists(apppath))
            {
                apppath = Path.Combine(installfolder, "reynaprostarter.exe");
            }
            
            Logger.Send(LogType.Debug, "", $"App Path is {apppath}");
            return new LogikalInitializeResponse { Path = apppath };
        }
        
        /// <summary>
        /// Turns a drive code into a folder path by inserting ":\" after the part before the first
        /// backslash. "D\LIVE" splits at index 1 into "D" and "LIVE", giving "D:\LIVE"; a code with
        /// no backslash, such as "D", gives "D:\".
        /// </summary>
        string InstallFolder(string location)
        {
            var idx = location.IndexOf('\\');
            if (idx < 0)
            {
                return location + ":\\";
            }

            var drive = location.Substring(0, idx);
            var installdir = location.Substring(idx + 1);
            return drive + ":\\" + installdir;

        }
        
        /// <summary>
        /// Sends the connect request for the given starter path. Any exception, whether from the
        /// Save call or from Send, becomes a ConnectFailure error response.
        /// </summary>
        LogikalResponse TryConnect(string path)
        {
            try
            {
                // Client.Save is called with a new LogikalUsage and an empty string before each
                // connect attempt.
                ObmeLor.Clients.Client.Save(new LogikalUsage(), "");
                return Send(new LogikalConnectRequest(path), DefaultRequestTimeout);
            }
            catch (Exception e)
            {
                return new LogikalErrorResponse
                {
                    Status = LogikalStatus.ConnectFailure,
                    Message = e.Message
                };
            }
        }

        /// <summary>
        /// Connects the helper to the application at the given path inside a modal progress window.
        /// When already Ready or in simulator mode, an empty success is returned without contacting
        /// the helper. Connect never sets Ready; only Login does.
        /// </summary>
        public LogikalResponse Connect(string path)
        {
            var simulatorFile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            if (Ready || File.Exists(simulatorFile))
            {
                return new LogikalConnectResponse();
            }
            
            // This preset error is what the caller gets if the action never assigns a result. The
            // lambda captures the variable, and its value is read after ShowModal returns.
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Connecting To Logikal...", progress =>
            {
                // Send can block here for up to five minutes while the progress window is shown.
                _result = TryConnect(path);
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Unlike Connect and Login, this always sends the request, with no check of Ready or
        /// simulator mode. Initialize calls it after Logout when the user switches database.
        /// </summary>
        public LogikalResponse Disconnect()
        {
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Disconnecting From Logikal...", progress =>
            {
                try
                {
                    // Ready is cleared from the Success callback chained on the reply. Exceptions
                    // thrown by Send or by the callback become an error response.
                    _result = Send(new LogikalDisconnectRequest(), DefaultRequestTimeout)
                        .Success<LogikalLogoutResponse>(r =>
                        {
                            Ready = false;
                        });
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Logs in to the connected application. Simulator mode, or an existing login, sets Ready
        /// at once without sending, which is how simulator mode unlocks the data calls.
        /// </summary>
        public LogikalResponse Login()
        {
            var simulatorFile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            if (Ready || File.Exists(simulatorFile))
            {
                Ready = true;
                return new LogikalLoginResponse();
            }
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Logging In...", progress =>
            {
                try
                {
                    // Ready becomes true only through the Success callback for a
                    // LogikalLoginResponse. Any other reply leaves Ready false and is returned to
                    // the caller as is.
                    _result = Send(new LogikalLoginRequest(), DefaultRequestTimeout)
                        .Success<LogikalLoginResponse>(r =>
                        {
                            Ready = true;
                        });
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// When not logged in, or in simulator mode, only the flag is cleared and nothing is sent.
        /// </summary>
        public LogikalResponse Logout()
        {
            var simulatorFile = Path.Combine(CoreUtils.GetPath(), "simulator.logikal");
            if (!Ready || File.Exists(simulatorFile))
            {
                Ready = false;
                return new LogikalLogoutResponse();
            }

            LogikalResponse _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Logging Out...", progress =>
            {
                try
                {
                    // Ready is cleared only through the Success callback. An error reply leaves
                    // the session marked as logged in.
                    _result = Send(new LogikalLogoutRequest(), DefaultRequestTimeout)
                        .Success<LogikalLogoutResponse>(r =>
                        {
                            Ready = false;
                        });
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }                
        
        /// <summary>
        /// Each data call follows the same pattern: it returns NOTLOGGEDIN unless Ready, sends its
        /// request inside a modal progress window, turns exceptions into error responses, and falls
        /// back to the preset "Unknown Error" if no result was assigned.
        /// </summary>
        public LogikalResponse GetProjectCentres()
        {
            if (!Ready) return NOTLOGGEDIN;
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Project Centres...", progress =>
            {
                try
                {
                    _result = Send(new LogikalProjectCentresRequest(), DefaultRequestTimeout);
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }
        
        /// <summary>
        /// Asks for the projects matching a job number and returns the reply unchanged.
        /// </summary>
        public LogikalResponse GetProjects(string jobnumber)
        {
            if (!Ready) return NOTLOGGEDIN;

            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Projects...", progress =>
            {
                try
                {
                    _result = Send(new LogikalProjectsRequest(jobnumber), DefaultRequestTimeout);
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Asks for one project by its ID and returns the reply unchanged.
        /// </summary>
        public LogikalResponse GetProject(Guid projectid)
        {
            if (!Ready) return NOTLOGGEDIN;

            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Project...", progress =>
            {
                try
                {
                    _result = Send(new LogikalProjectRequest(projectid), DefaultRequestTimeout);
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Asks for the phases of one project and returns the reply unchanged.
        /// </summary>
        public LogikalResponse GetPhases(Guid projectid)
        {
            if (!Ready) return NOTLOGGEDIN;
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Project...", progress =>
            {
                try
                {
                    _result = Send(new LogikalPhasesRequest(projectid), DefaultRequestTimeout);
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }
        
        /// <summary>
        /// Asks for the elevation summaries of one project phase and returns the reply unchanged.
        /// </summary>
        public LogikalResponse GetElevationSummaries(Guid projectid, string phase)
        {
            if (!Ready) return NOTLOGGEDIN;
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Elevations...", progress =>
            {
                try
                {
                    _result = Send(new LogikalElevationSummaryRequest(projectid, phase), DefaultRequestTimeout);
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Asks for a single bill of materials covering the given elevations and fills its item
        /// lists from the SQLite data it carries.
        /// </summary>
        public LogikalResponse GetBillOfMaterials(Guid projectid, Guid[] elevationids, bool excel = false, bool sqlite = false)
        {
            if (!Ready) return NOTLOGGEDIN;
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Elevations...", progress =>
            {
                try
                {
                    var request = new LogikalBOMRequest(projectid, elevationids);
                    // Always and Error are chained with empty callbacks, so only the Success
                    // branch does any work here.
                    _result = Send(request, DefaultRequestTimeout)
                        .Always(response =>
                        {
                            
                        })
                        .Error(response =>
                        {
                            
                        }, LogikalStatus.BadRequest)
                        .Success<LogikalBOMResponse<LogikalBOM, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>>(response =>
                        {
                            // The single BOM is wrapped in a one-element array and extracted with
                            // optimised set to true, which selects BillOfMaterialsProfileSQL for
                            // profiles. An extraction error is thrown with the query text and
                            // caught below, so the caller gets it as the Message of an error
                            // response.
                            ExtractBOMData(new[] { response.BOM }, true, excel);
                        });
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }                
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }
        
        /// <summary>
        /// Asks for detailed data per elevation, passing the DesignReport setting, then fills each
        /// elevation's item lists from its own SQLite data.
        /// </summary>
        public LogikalResponse GetElevationDetails(Guid projectid, Guid[] elevationids, bool excel = false, bool sqlite = false)
        {
            if (!Ready) return NOTLOGGEDIN;
            
            LogikalResponse? _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
            ObmeLor.WPF.Progress.ShowModal("Retrieving Elevations...", progress =>
            {
                try
                {
                    var request = new LogikalElevationDetailRequest(projectid, elevationids, Settings.DesignReport);
                    _result = Send(request, DefaultRequestTimeout)
                        .Success<LogikalElevationDetailResponse<LogikalElevationDetail, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>>(response =>
                        {
                            // Each elevation is extracted with optimised set to false, which
                            // selects DesignProfileSQL for profiles instead of the
                            // bill-of-materials query.
                            ExtractBOMData(response.Elevations, false, excel);
                        });
                }
                catch (Exception e)
                {
                    _result = new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = e.Message };
                }                
            });
            return _result ?? new LogikalErrorResponse { Status = LogikalStatus.Exception, Message = "Unknown Error" };
        }

        /// <summary>
        /// Converts a database cell with Convert.ChangeType and turns any failure into default(T):
        /// 0 for numeric types and null for string. A cell that cannot be converted, such as a null
        /// or DBNull numeric cell, therefore reads as 0 instead of raising an error. Conversion to
        /// long rounds to the nearest even number, so a stored 2.5 becomes 2 and 2.7 becomes 3.
        /// </summary>
        private T? CheckValue<T>(object? value)
        {
            try
            {
                return (T?)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                return default;
            }
        }
        
        /// <summary>
        /// Applies a configured formula to a raw measurement. A blank formula returns the value
        /// unchanged; otherwise the formula is evaluated with the value in the model's Value. If
        /// the formula fails to evaluate, the error is logged and 0 is returned, so a bad formula
        /// turns every affected length to 0 instead of stopping the extraction.
        /// </summary>
        private double GetScale(string? scale, double value)
        {
            if (string.IsNullOrWhiteSpace(scale))
            {
                return value;
            }

            var val = new LogikalMeasurementModel { Value = value };
            if (new CoreExpression<LogikalMeasurementModel, double>(scale).Evaluate(val).Get(out var result, out var error))
            {
                return result;
            }
            
            Logger.Send(LogType.Debug, "", $"Error in Formula: [{scale}] ({error.Message})");
            return 0;
        }
        
        /// <summary>
        /// For each elevation, writes its SQLite bytes to a temporary database file, runs each
        /// Extract method on one open connection to replace the elevation's typed lists, optionally
        /// exports every table to Excel bytes, and then deletes the file.
        /// </summary>
        private void ExtractBOMData(IEnumerable<ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>> elevations, bool optimised, bool includeexcel)
        {
            foreach (var elevation in elevations)
            {
                // Path.GetTempFileName returns a full path, so Combine keeps it as is and
                // ChangeExtension gives it a ".sqlite3" extension before the database bytes are
                // written there.
                string filename = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetTempFileName()), "sqlite3");
                File.WriteAllBytes(filename, elevation.SQLiteData);

                SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
                builder.DataSource = filename;

                using (SQLiteConnection _connection = new SQLiteConnection(builder.ToString()))
                {
                    _connection.Open();
                    // Each Extract method replaces one list on the elevation. The first query that
                    // fails throws, which skips the remaining lists and any later elevations, and
                    // the calling data method turns it into an error response.
                    ExtractStyles(_connection, elevation);
                    ExtractDiscounts(_connection, elevation);
                    ExtractGroups(_connection, elevation);
                    ExtractSuppliers(_connection, elevation);
                    ExtractProfiles(optimised, _connection, elevation);
                    ExtractGaskets(_connection, elevation);
                    ExtractComponents(_connection, elevation);
                    ExtractGlass(_connection, elevation);
                    ExtractLabour(_connection, elevation);

                    if (includeexcel)
                    {
                        List<string> tables = new List<string>();
                        using (SQLiteCommand command = new SQLiteCommand(_connection))
                        {
                            // Lists every table in the extracted database. Column 1 of
                            // sqlite_master is the table name.
                            command.CommandText = "select * from sqlite_master where type='table'";
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        tables.Add(reader.GetString(1));
                                    }
                                }
                            }
                        }

                        var _dataSet = new DataSet();
                        foreach (var table in tables)
                        {
                            using (SQLiteCommand command = new SQLiteCommand(_connection))
                            {
                                // The name is quoted as an identifier with embedded quotes
                                // doubled, so a table named a"b is queried as "a""b" and names
                                // with spaces or quotes still work.
                                command.CommandText = $"select * from \"{table.Replace("\"", "\"\"")}\"";
                                using (SQLiteDataReader reader = command.ExecuteReader())
                                {
                                    // Each DataTable is named after its source table and added to
                                    // the set before it is loaded.
                                    var _dataTable = new DataTable(table);
                                    _dataSet.Tables.Add(_dataTable);
                                    _dataTable.Load(reader);
                                }
                            }
                        }

                        // The whole DataSet, one table per SQLite table, is passed to
                        // GetExcelStream.
                        using (var _stream =
                               OfficeOpenXML.GetInstance().GetExcelStream(_dataSet, false))
                        {
                            // ToArray returns only the bytes written to the stream.
                            elevation.ExcelData = _stream.ToArray();
                        }

                        // The connection is closed before the database file is deleted.
                        _connection.Close();
                        File.Delete(filename);
                    }
                }

                // File.Delete does not throw for a missing file, so this is harmless after the
                // Excel branch has already removed it.
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Runs the configured labour query and replaces the elevation's Labour list, one entry per
        /// row. The query must return columns named Code, Description, Quantity and Cost; a missing
        /// column makes the row indexer throw, which is rethrown below with the query text. Code is
        /// uppercased, and a null Code becomes an empty string.
        /// </summary>
        private void ExtractLabour(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                // Newline characters in the configured SQL are replaced with spaces before it
                // runs.
                command.CommandText = Settings.LabourSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalLabour> _labour = new List<LogikalLabour>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalLabour _item = new LogikalLabour
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]),
                                Quantity = CheckValue<double>(r["Quantity"]),
                                Cost = CheckValue<double>(r["Cost"])
                            };
                            _labour.Add(_item);
                        }

                        elevation.Labour = _labour;
                    }
                }
                catch (Exception e)
                {
                    // Wraps any failure in a new exception whose message holds the original
                    // message, the query that ran and the stack trace. That message is what the
                    // caller finally shows in the error response.
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Same pattern as ExtractLabour for glass. Quantity is read as a long, Height and Width
        /// both pass through the GlassMeasurement formula, and Treatment, Group and Supplier are
        /// uppercased while Location keeps its case.
        /// </summary>
        private void ExtractGlass(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = Settings.GlassSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalGlass> _glass = new List<LogikalGlass>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalGlass _item = new LogikalGlass
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]),
                                Quantity = CheckValue<long>(r["Quantity"]),
                                Cost = CheckValue<double>(r["Cost"]),
                                Height = GetScale(Settings.GlassMeasurement, CheckValue<double>(r["Height"])),
                                Width = GetScale(Settings.GlassMeasurement, CheckValue<double>(r["Width"])),
                                Treatment = (CheckValue<string>(r["Treatment"]) ?? "").ToUpper(),
                                Location = CheckValue<string>(r["Location"]) ?? "",
                                Group = (CheckValue<string>(r["Group"]) ?? "").ToUpper(),
                                Supplier = (CheckValue<string>(r["Supplier"]) ?? "").ToUpper()
                            };
                            _glass.Add(_item);
                        }

                        elevation.Glass = _glass;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Same pattern for components, adding PackSize. Finish first goes through
        /// Settings.IgnoreStyles and is then uppercased, so finishes compare against style codes in
        /// upper case.
        /// </summary>
        private void ExtractComponents(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = Settings.ComponentSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalComponent> _components = new List<LogikalComponent>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalComponent _item = new LogikalComponent
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]),
                                Quantity = CheckValue<double>(r["Quantity"]),
                                Cost = CheckValue<double>(r["Cost"]),
                                PackSize = CheckValue<double>(r["PackSize"]),
                                Group = (CheckValue<string>(r["Group"]) ?? "").ToUpper(),
                                Supplier = (CheckValue<string>(r["Supplier"]) ?? "").ToUpper(),
                                Finish = Settings.IgnoreStyles(CheckValue<string>(r["Finish"]) ?? "").ToUpper()
                            };
                            _components.Add(_item);
                        }

                        elevation.Components = _components;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Same pattern for gaskets. Length is scaled with the GasketMeasurement formula, and
        /// Finish is filtered through IgnoreStyles and uppercased like the component finish.
        /// </summary>
        private void ExtractGaskets(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = Settings.GasketSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalGasket> _gaskets = new List<LogikalGasket>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalGasket _item = new LogikalGasket
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]),
                                Quantity = CheckValue<double>(r["Quantity"]),
                                Cost = CheckValue<double>(r["Cost"]),
                                Length = GetScale(Settings.GasketMeasurement, CheckValue<double>(r["Length"])),
                                Group = (CheckValue<string>(r["Group"]) ?? "").ToUpper(),
                                Supplier = (CheckValue<string>(r["Supplier"]) ?? "").ToUpper(),
                                Finish = Settings.IgnoreStyles(CheckValue<string>(r["Finish"]) ?? "").ToUpper()
                            };
                            _gaskets.Add(_item);
                        }

                        elevation.Gaskets = _gaskets;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Same pattern for profiles. The optimised flag picks the bill-of-materials query or the
        /// design query, Length uses the ProfileMeasurement formula, and Quantity is read as a
        /// long. Both queries must return MillCost, AnodizePerimeter and PaintPerimeter along with
        /// the usual columns.
        /// </summary>
        private void ExtractProfiles(bool optimised, SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = optimised
                    ? Settings.BillOfMaterialsProfileSQL.Replace('\n', ' ')
                    : Settings.DesignProfileSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalProfile> _profiles = new List<LogikalProfile>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalProfile _item = new LogikalProfile
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]),
                                Quantity = CheckValue<long>(r["Quantity"]),
                                Cost = CheckValue<double>(r["Cost"]),
                                Finish = Settings.IgnoreStyles(CheckValue<string>(r["Finish"]) ?? "").ToUpper(),
                                Length = GetScale(Settings.ProfileMeasurement, CheckValue<double>(r["Length"])),
                                Group = (CheckValue<string>(r["Group"]) ?? "").ToUpper(),
                                Supplier = (CheckValue<string>(r["Supplier"]) ?? "").ToUpper(),
                                MillCost = CheckValue<double>(r["MillCost"]),
                                AnodizePerimeter = CheckValue<double>(r["AnodizePerimeter"]),
                                PaintPerimeter = CheckValue<double>(r["PaintPerimeter"])
                            };
                            _profiles.Add(_item);
                        }

                        elevation.Profiles = _profiles;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Reads suppliers using the SQL defined on LogikalSupplier rather than a setting. Code is
        /// uppercased, and a null Description becomes an empty string.
        /// </summary>
        private void ExtractSuppliers(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = LogikalSupplier.SQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalSupplier> _suppliers = new List<LogikalSupplier>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalSupplier _item = new LogikalSupplier
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]) ?? "",
                            };
                            _suppliers.Add(_item);
                        }

                        elevation.Suppliers = _suppliers;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Reads the group hierarchy using the configured query. Code and Parent are both
        /// uppercased, so a Parent value matches the Code of another group whatever case the query
        /// returned.
        /// </summary>
        private void ExtractGroups(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = Settings.GroupSQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalGroup> _groups = new List<LogikalGroup>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalGroup _item = new LogikalGroup
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]) ?? "",
                                Parent = CheckValue<string>(r["Parent"])?.ToUpper() ?? "",
                            };
                            _groups.Add(_item);
                        }

                        elevation.Groups = _groups;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Reads discounts using the SQL defined on LogikalDiscount. Code is uppercased, while
        /// SupplierCode keeps its case; nulls become empty strings and an unreadable Discount
        /// becomes 0.
        /// </summary>
        private void ExtractDiscounts(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = LogikalDiscount.SQL.Replace('\n', ' ');
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalDiscount> _discounts = new List<LogikalDiscount>();
                        foreach (DataRow r in _table.Rows)
                        {
                            LogikalDiscount _item = new LogikalDiscount
                            {
                                Code = CheckValue<string>(r["Code"])?.ToUpper() ?? "",
                                Description = CheckValue<string>(r["Description"]) ?? "",
                                SupplierCode = CheckValue<string>(r["SupplierCode"]) ?? "",
                                Discount = CheckValue<double>(r["Discount"])
                            };
                            _discounts.Add(_item);
                        }

                        elevation.Discounts = _discounts;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Reads the finish styles using LogikalStyle.SQL, which runs without the newline
        /// replacement the other queries get, then appends the intrinsic styles from the settings.
        /// </summary>
        private void ExtractStyles(SQLiteConnection _connection, ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour> elevation)
        {
            using (SQLiteCommand command = new SQLiteCommand(_connection))
            {
                command.CommandText = LogikalStyle.SQL;
                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        DataTable _table = new DataTable();
                        _table.Load(reader);
                        List<LogikalStyle> _style = new List<LogikalStyle>();
                        foreach (DataRow r in _table.Rows)
                        {
                            // The code is uppercased before IgnoreStyles. A row whose code comes
                            // back blank is dropped, so IgnoreStyles can filter styles out
                            // entirely.
                            var _code = Settings.IgnoreStyles(CheckValue<string>(r["Code"])?.ToUpper() ?? "");
                            if (string.IsNullOrWhiteSpace(_code)) continue;
                            LogikalStyle _item = new LogikalStyle
                            {
                                Code = _code,
                                Description = CheckValue<string>(r["Description"]) ?? "",
                                Cost = CheckValue<double>(r["Cost"]),
                                StyleType = (QuaravelStyleType)CheckValue<int>(r["StyleType"])
                            };
                            _style.Add(_item);
                        }

                        // Add intrinsic styles that Logikal didn't create as QuaravelStyle
                        if (!string.IsNullOrWhiteSpace(Settings.IntrinsicStyles))
                        {
                            // Built once from the codes read above, so an intrinsic code is
                            // skipped whenever the query already produced it, in any case.
                            var existingCodes = _style.Select(x => x.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
                            // The setting is split on semicolons, commas and pipes, trimmed and
                            // uppercased, with blank entries skipped. For example, "anodic; Mill"
                            // adds ANODIC and MILL unless the query already returned them; each
                            // added style has zero cost and the Coats style type.
                            foreach (var code in Settings.IntrinsicStyles.Split(';', ',', '|')
                                .Select(x => x.Trim().ToUpper())
                                .Where(x => !string.IsNullOrWhiteSpace(x) && !existingCodes.Contains(x)))
                            {
                                _style.Add(new LogikalStyle
                                {
                                    Code = code,
                                    Description = code,
                                    Cost = 0,
                                    StyleType = QuaravelStyleType.Coats
                                });
                            }
                        }

                        elevation.Styles = _style;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception($"Error: {e.Message}\nQuery: {command.CommandText}\nTrace: {e.StackTrace}");
                }
            }
        }
    }
}
