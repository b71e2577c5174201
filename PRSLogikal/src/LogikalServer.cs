/*
 * Wraps a Logikal API client session behind request and response objects. Connect starts a UI
 * service proxy for one installation path, Login opens a login scope on it, and each public query
 * first checks both before it reads project centres, projects, phases, elevations, bills of
 * materials or elevation details. The class shares three pieces of state: _proxy, _connectedPath
 * and _login. Calls must run in the order Connect, then Login, then queries. Disconnect and
 * Dispose undo them in reverse. Most failures come back as LogikalErrorResponse values with a
 * LogikalStatus rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using ObmeLor.Integration;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;
using Ofcas.Lk.Api.Client.Core;
using Ofcas.Lk.Api.Client.Ui;
using Ofcas.Lk.Api.Shared;

namespace PRSLogikal
{
    /// <summary>
    /// Holds at most one started proxy and one login scope at a time. Dispose calls Disconnect, so
    /// both are released when the server is disposed.
    /// </summary>
    public class LogikalServer: IDisposable
    {
        /// <summary>
        /// Receives every message passed to DoLog. When nothing is subscribed, the null-conditional
        /// invoke drops the message silently.
        /// </summary>
        public event LogikalLogEvent Log;
        
        private void DoLog(string message)
        {
            Log?.Invoke(this, new LogikalLogArguments(message));
        }

        /// <summary>
        /// Attached to the wait notifier's Elapsed event in UpdatePartsLists. It runs when the
        /// parts-list calculation outlasts PartsListWaitThreshold: it logs that Logikal is probably
        /// waiting on a dialog and starts LogikalAttention on the stored window handle so the user
        /// notices.
        /// </summary>
        private void PartsListTakingTooLong(object sender, EventArgs args)
        {
            DoLog("Logikal has not finished with the part list yet - it is most likely waiting for an answer");
            LogikalAttention.Start(WindowHandle);
        }

        /// <summary>
        /// Detaches the handler before disposing the notifier, so a late Elapsed cannot call
        /// PartsListTakingTooLong again. LogikalAttention.Stop and the "finished" log run only when
        /// the notifier reports Notified, which pairs them with the Start call made by the elapsed
        /// handler.
        /// </summary>
        private void StopWaitNotifier(LogikalWaitNotifier notifier)
        {
            notifier.Elapsed -= PartsListTakingTooLong;
            notifier.Dispose();
            if (notifier.Notified)
            {
                LogikalAttention.Stop();
                DoLog("Logikal has finished with the part list");
            }
        }
        
        /// <summary>
        /// Shared error responses used by every public query. The connection check always comes
        /// first, so a disconnected server reports NOT_CONNECTED even when it was never logged in.
        /// </summary>
        private static readonly LogikalErrorResponse NOTCONNECTED = new LogikalErrorResponse() {Status = LogikalStatus.NOT_CONNECTED, Message = "LogiKal is not connected"};
        private static readonly LogikalErrorResponse NOTLOGGEDIN = new LogikalErrorResponse() {Status = LogikalStatus.NO_USER, Message = "Not Logged In"};

        /// <summary>
        /// Threshold handed to each LogikalWaitNotifier created in UpdatePartsLists before the
        /// attention handler fires.
        /// </summary>
        private const int PartsListWaitThreshold = 10000;

        /// <summary>
        /// Host window handle. Login passes it to Logikal as APPLICATION_HANDLE, and
        /// PartsListTakingTooLong passes it to LogikalAttention.
        /// </summary>
        public nint WindowHandle { get; private set; }
        
        public LogikalServer(nint windowHandle)
        {
            WindowHandle = windowHandle;
        }
        
        /// <summary>
        /// Non-null only after Connect saw Start return SUCCESS. Disconnect sets it back to null.
        /// </summary>
        private IServiceProxyUiResult? _proxy = null;
        
        /// <summary>
        /// Non-null only after a successful Login. IsLoggedIn and every query's NOTLOGGEDIN check
        /// read it.
        /// </summary>
        private ICoreObjectResult<ILoginScopeUi>? _login = null;

        // The Logikal installation path of the current connection
        private string? _connectedPath;
        
        /// <summary>
        /// Repeated calls with the same path return success without restarting, and the comparison
        /// ignores case, so "C:\Logikal" and "c:\logikal" reuse the existing proxy. A different
        /// path runs a full Disconnect, including logout, before a new proxy is created. If the new
        /// Start then fails, the server is left disconnected.
        /// </summary>
        public LogikalResponse Connect(LogikalConnectRequest request)
        {
            if (_proxy != null)
            {
                if (string.Equals(_connectedPath, request.Path, StringComparison.OrdinalIgnoreCase))
                    return new LogikalConnectResponse();

                // A different Starter is requested - disconnect and attach to it
                DoLog($"Starter changed from [{_connectedPath}] to [{request.Path}] - reconnecting");
                Disconnect();
            }

            // Creates a proxy for the requested installation path with the fixed second argument
            // "ERP". Nothing is stored until Start succeeds.
            var result = ServiceProxyUiFactory.CreateServiceProxy(request.Path, "ERP");
            var startResult = result.ServiceProxyUi.Start();
            
            // On failure the message includes the start result's text, and _proxy and
            // _connectedPath stay null.
            if (startResult.OperationCode != OperationCode.SUCCESS)
            {
                return new LogikalErrorResponse()
                {
                    Status = LogikalStatus.CONNECT_FAILED,
                    Message = $"Unable to connect to LogiKal at [{request.Path}]: {startResult}"
                };
            }
            else
            {
                _proxy = result;
                _connectedPath = request.Path;
            }
                

            return new LogikalConnectResponse();
        }

        /// <summary>
        /// Logs out first, because the login scope was obtained through the proxy. It then stops
        /// and disposes the proxy. When already disconnected it only clears the fields and still
        /// returns LogikalDisconnectResponse.
        /// </summary>
        public LogikalResponse Disconnect()
        {
            if (_login != null)
                Logout();

            if (_proxy != null)
            {
                _proxy.ServiceProxyUi.Stop();
                _proxy.Dispose();
            }

            _proxy = null;
            _connectedPath = null;

            return new LogikalDisconnectResponse();
        }

        private void DoOnDisconnecting()
        {
            
        }

        /// <summary>
        /// Checks run in this order. No proxy returns NOT_CONNECTED. An existing login returns
        /// success without logging in again. A CanLogin refusal returns RESTRICTED with its text.
        /// An exception from Login returns ERROR with the message and stack trace. Any other
        /// non-SUCCESS code returns LOGIN_FAILED.
        /// </summary>
        public LogikalResponse Login(LogikalLoginRequest request)
        {
            // Login options are built before the checks. They request ERP program mode, pass the
            // host window handle and enable event synchronization. The same dictionary goes to
            // both CanLogin and Login.
            Dictionary<string, object> options = new Dictionary<string, object>()
            {
                { "PROGRAM_MODE", "erp" }, 
                { "APPLICATION_HANDLE", this.WindowHandle }, 
                { "ENABLE_EVENT_SYNCHRONIZATION", true} 
            };
            
            if (_proxy == null)
                return NOTCONNECTED;
            
            if (_login != null)
                return new LogikalLoginResponse();
            
            var loginability = _proxy.ServiceProxyUi.CanLogin(options);
            if (!loginability.CanExecute)
                return new LogikalErrorResponse()
                {
                    Status =LogikalStatus.RESTRICTED,
                    Message = $"Login not allowed: {loginability}!"
                };
            
            try
            {
                var result = _proxy.ServiceProxyUi.Login(options);
            
                if (result.OperationCode != OperationCode.SUCCESS)
                {
                    _login = null;
                    return new LogikalErrorResponse()
                    {
                        Status = LogikalStatus.LOGIN_FAILED,
                        Message = $"Login failed: {result}"
                    };
                }
                else
                {
                    _login = result;
                    return new LogikalLoginResponse();
                }
            }
            catch (Exception exception)
            {
                return new LogikalErrorResponse()
                {
                    Status = LogikalStatus.ERROR,
                    Message = exception.Message + "\n" + exception.StackTrace
                };
            }
        }
        
        /// <summary>
        /// Disposes the login scope, if any, and clears it. It returns a logout response even when
        /// nobody was logged in.
        /// </summary>
        public LogikalResponse Logout()
        {
            _login?.Dispose();
            _login = null;
            
            return new LogikalLogoutResponse();
        }

        public bool IsLoggedIn()
        {
            return _login != null;
        }

        /// <summary>
        /// Walks the project-centre tree depth-first and appends each centre before its subfolders,
        /// so a parent always comes before its children in results. Each read is wrapped
        /// separately: an unreadable project, name or subfolder list is logged and skipped instead
        /// of aborting the whole walk.
        /// </summary>
        private void GetProjectCentres(ICoreObjectResult<IProjectCenterUi> center, List<LogikalProjectCentre> results)
        {
            if (center == null || center.CoreObject == null)
            {
                DoLog("Skipping Project Centre: Logikal returned no object for it");
                return;
            }

            string name = "(unknown)";
            // A centre with no Parent is the root and gets the fixed name "Project Center". Others
            // use their directory name. If the read throws, the name stays "(unknown)".
            try { name = center.CoreObject.Parent != null ? center.CoreObject.Info.DirectoryName : "Project Center"; }
            catch (Exception ex) { DoLog($"Cannot read Project Centre name: {ex.Message}"); }

            var projects = new List<LogikalProject>();
            try
            {
                foreach (var projectInfo in center.CoreObject.ChildrenInfos)
                {
                    try
                    {
                        var project = new LogikalProject();
                        PopulateProject(projectInfo, project);
                        projects.Add(project);
                    }
                    catch (Exception ex) { DoLog($"Skipping unreadable project in [{name}]: {ex.Message}"); }
                }
            }
            catch (Exception ex) { DoLog($"Cannot list projects in [{name}]: {ex.Message}"); }

            try
            {
                // The root's ParentID becomes Guid.Empty. If building this entry throws, the
                // return below also skips every subfolder beneath it.
                var newCenter = new LogikalProjectCentre()
                {
                    ID = center.CoreObject.ProjectCenterContainer.Id,
                    Name = name,
                    ParentID = center.CoreObject.Parent?.ProjectCenterContainer.Id ?? Guid.Empty,
                    Projects = projects.ToArray()
                };

                results.Add(newCenter);
            }
            catch (Exception ex)
            {
                DoLog($"Skipping Project Centre [{name}] and its subfolders: {ex.Message}");
                return;
            }

            // Children are copied into a list first. If enumeration fails partway, the subfolders
            // already read are still visited by the recursion below.
            var subfolders = new List<ICoreObjectResult<IProjectCenterUi>>();
            try
            {
                foreach (var child in center.CoreObject.ProjectCenterContainer.GetChildren().CoreObjectResults)
                    subfolders.Add(child);
            }
            catch (Exception ex) { DoLog($"Cannot list subfolders of [{name}]: {ex.Message}"); }

            foreach (var child in subfolders)
                GetProjectCentres(child, results);
        }
        
        
        /// <summary>
        /// Copies project metadata from the info object onto any ILogikalProject. Job and offer
        /// numbers come from the AsProjectInfo view. GetProjectCentres and GetProject both use it.
        /// </summary>
        private void PopulateProject(IBaseProjectInfo source, ILogikalProject target)
        {
            target.ID = source.Guid;
            target.Title = source.Name;
            target.PersonInCharge = source.PersonInCharge;
            target.Path = source.Path;
            target.LastUpdated = source.LastChangedDateTime;
            target.Created = source.CreatedDateTime;
            target.JobNumber = source.AsProjectInfo().JobNumber;
            target.OfferNumber = source.AsProjectInfo().OfferNumber;
        }

        /// <summary>
        /// Uses the first ProjectCenterInfo whose Type.Id is 0 as the root and walks it. If none
        /// matches, it returns an empty list. Callers check _login before calling it.
        /// </summary>
        private List<LogikalProjectCentre> GetProjectCentres()
        {
            var centres = new List<LogikalProjectCentre>();

            var root =
                _login.CoreObject.ProjectCenterInfos.FirstOrDefault(x =>
                    x.Type.Id == 0);

            if (root != null)
            {
                var _rootProjectCenter = _login.CoreObject.GetProjectCenter(root);

                GetProjectCentres(_rootProjectCenter, centres);
            }

            return centres;
        }
        
        public LogikalResponse GetProjectCentres(LogikalProjectCentresRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var results = GetProjectCentres();
            return new LogikalProjectCentresResponse<LogikalProjectCentre, LogikalProject>()
            {
                ProjectCentres = results.ToArray()
            };
        }

        /// <summary>
        /// Flattens the projects of every centre in tree order. A blank JobNumber returns
        /// everything. Otherwise the match is an exact, case-sensitive string comparison, so "1234"
        /// matches "1234" but not " 1234".
        /// </summary>
        public LogikalResponse GetProjects(LogikalProjectsRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var projects = new List<LogikalProject>();
            foreach (var center in GetProjectCentres())
            {
                var centerProjects = center.Projects.Where(x => string.IsNullOrWhiteSpace(request.JobNumber) || string.Equals(x.JobNumber, request.JobNumber));
                projects.AddRange(centerProjects);
            }

            return new LogikalProjectsResponse<LogikalProject>() { Projects = projects.ToArray() };
        }

        /// <summary>
        /// Looks the project up by guid and fills a fresh response's Project through
        /// PopulateProject. It returns NOT_JOB when Logikal gives back null.
        /// </summary>
        public LogikalResponse GetProject(LogikalProjectRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var projectObject = _login.CoreObject.GetProjectByGuid(request.ProjectID);
            if (projectObject == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_JOB, Message = $"Cannot Load Project {request.ProjectID}"};
            
            LogikalProjectResponse<LogikalProject> response = new LogikalProjectResponse<LogikalProject>();
            PopulateProject(projectObject.CoreObject.Info, response.Project);
            return response;
        }

        /// <summary>
        /// Treats each child of the project as a phase. The phase ID is its raw name, possibly
        /// blank. Only the Title replaces a blank name with "Default Phase", so the ID still
        /// matches the exact name comparison in GetElevationSummaries.
        /// </summary>
        public LogikalResponse GetPhases(LogikalPhasesRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var projectObject = _login.CoreObject.GetProjectByGuid(request.ProjectID);
            if (projectObject == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_JOB, Message = $"Cannot Load Project {request.ProjectID}"};
            
            List<LogikalPhase> phases = new List<LogikalPhase>();
            foreach (var result in projectObject.CoreObject.GetChildren().CoreObjectResults)
            {
                var phase = result;
                phases.Add(new LogikalPhase()
                {
                    ID = phase.CoreObject.Info.Name,
                    Title = (string.IsNullOrWhiteSpace(phase.CoreObject.Info.Name)) ? "Default Phase" : phase.CoreObject.Info.Name,
                });
            }
            
            return new LogikalPhasesResponse<LogikalPhase>() { Phases = phases.ToArray() };
        }

        public LogikalResponse GetElevationSummaries(LogikalElevationSummaryRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var elevations = new List<LogikalElevationSummary>();

            var projectObject = _login.CoreObject.GetProjectByGuid(request.ProjectID);
            if (projectObject == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_JOB, Message = $"Cannot Load Project {request.ProjectID}"};
                    
            // Picks the first phase whose name equals request.Phase exactly, which is the ID
            // produced by GetPhases.
            var phase = projectObject.CoreObject.GetChildren().CoreObjectResults
                .FirstOrDefault(x => x.CoreObject.Info.Name == request.Phase);

            if (phase == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_PHASE, Message = $"Cannot find phase [{request.Phase}] within project [{request.ProjectID}]" };

            foreach (var result in phase.CoreObject.GetChildren().CoreObjectResults)
            {
                // Elevations in the recycle bin are left out of the summary list.
                if (result.CoreObject.Info.IsInRecycleBin)
                    continue;
                
                var elevation = new LogikalElevationSummary();
                PopulateElevation(result.CoreObject, elevation);

                elevations.Add(elevation);
            }

            return new LogikalElevationSummaryResponse<LogikalElevationSummary>() { Elevations = elevations.ToArray() };
        }

        /// <summary>
        /// Copies the summary fields, then requests a thumbnail with an empty options dictionary
        /// and copies its stream into a byte array. GetElevationSummaries and ElevationDetails both
        /// use it.
        /// </summary>
        private void PopulateElevation(IElevation source, ILogikalElevationSummary target)
        {
            target.ID = source.Info.Guid;
            target.Name = source.Info.Name;
            target.Description = source.Info.SystemDescription;
            target.Model = source.Info.ModelDescription;
            target.Size = source.Info.Size;
            target.Quantity = source.Info.Amount;

            using (var stream = new MemoryStream())
            {
                var result = source.GetThumbnail(new Dictionary<string, object>());

                result.Stream.CopyTo(stream);

                target.Thumbnail = stream.ToArray();
            }
        }

        /// <summary>
        /// Produces the project's ERP report in SQLite form and returns its raw bytes in
        /// response.BOM.SQLiteData. Connection, login, project lookup and report checks each return
        /// an error response before any report is generated.
        /// </summary>
        public LogikalResponse GetBillOfMaterials(LogikalBOMRequest request)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;
            
            var _project = _login.CoreObject.GetProjectByGuid(request.ProjectID);
            if (_project == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_JOB, Message = $"Cannot Load Project [{request.ProjectID}]"};
            
            List<IElevationInfo> _elevationInfos = new List<IElevationInfo>();
            
            // Matching elevations are collected from every phase. When ElevationIDs is null or
            // empty, the list stays empty and is passed on unchanged to CanGetReport and
            // BeginGetReport.
            if (request.ElevationIDs?.Any() ?? false)
            {
                foreach (var _phase in _project.CoreObject.GetChildren().CoreObjectResults)
                {
                    _elevationInfos.AddRange(_phase.CoreObject.ChildrenInfos.Where(x => request.ElevationIDs.Contains(x.Guid)));
                }
            }

            using (var _report = _project.CoreObject.GetReports())
            {
                if (_report.OperationCode != OperationCode.SUCCESS)
                    return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = "Cannot Get Reports for Project!" };

                // Selects the report item with Id 4 in category 5. First throws
                // InvalidOperationException if there is none, and nothing in this method catches
                // it.
                var _erpReport = _report.ReportItems.First(rep => rep.Id == 4 && rep.Category.Id == 5);

                var _reportOptions = new Dictionary<string, object>()
                {
                    { "EXPORT_FORMAT", "SQLite"}
                };

                var _reportable = _project.CoreObject.CanGetReport(_erpReport, _elevationInfos, _reportOptions);

                if (!_reportable.CanExecute)
                    return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = "Cannot Get Erp Report for Project!" };
                
                using (var synchronizedOperationResult = _project.CoreObject.BeginGetReport(_erpReport, _elevationInfos, _reportOptions))
                {
                    var response = new LogikalBOMResponse<LogikalBOM, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>();

                    // EndGetReport runs on a thread-pool task, and this thread blocks on Result
                    // until the stream is ready. An exception from the task surfaces here as an
                    // AggregateException.
                    using (var result = Task.Run<IStreamResult>(() => _project.CoreObject.EndGetReport(synchronizedOperationResult.SynchronizedOperation)).Result)
                    {
                        var stream = result.Stream;

                        using (var temporaryStream = new MemoryStream())
                        {
                            stream.CopyTo(temporaryStream);

                            response.BOM.SQLiteData = temporaryStream.ToArray();
                        }
                    }

                    return response;
                }
            }
        }
        
        
        /// <summary>
        /// Resolves every requested ID across all phases, and the first ID that is missing aborts
        /// with NOT_ELEVATION. It then recalculates parts lists for all of them at once, validates
        /// the configured report names, and details each elevation separately. If any elevation
        /// fails, the successful ones are discarded and one ERROR lists every failure, for example
        /// "1 of 3 elevations could not be retrieved".
        /// </summary>
        public LogikalResponse GetElevationDetails(LogikalElevationDetailRequest detailRequest)
        {
            if (_proxy == null)
                return NOTCONNECTED;

            if (_login == null)
                return NOTLOGGEDIN;

            var projectObject = _login.CoreObject.GetProjectByGuid(detailRequest.ProjectID);
            if (projectObject == null)
                return new LogikalErrorResponse() { Status = LogikalStatus.NOT_JOB, Message = $"Cannot Load Project [{detailRequest.ProjectID}]"};

            // Keyed by guid, so duplicate IDs in the request collapse into one entry. If a guid
            // appears in several phases, the last phase searched wins.
            var elevationsByGuid = new Dictionary<Guid, ICoreObjectResult<IElevationUi>>();
            var phases = projectObject.CoreObject.GetChildren().CoreObjectResults;
            foreach (Guid id in detailRequest.IDs)
            {
                foreach(var phase in phases)
                {
                    var result = phase.CoreObject.GetChildren().CoreObjectResults.FirstOrDefault(x => x.CoreObject.Info.Guid == id);
                    if (result != null)
                        elevationsByGuid[id] = result;
                }

                // If no matches are found, we need to return an error to the user.
                if (!elevationsByGuid.ContainsKey(id))
                    return new LogikalErrorResponse() { Status = LogikalStatus.NOT_ELEVATION, Message = $"Cannot find Elevation [{id}] within project [{detailRequest.ProjectID}]" };
            }
            
            // Catches anything the per-elevation catch does not cover, such as exceptions from
            // UpdatePartsLists or CheckReportNames, and returns it as ERROR with the stack trace.
            try
            {
                var elevationsInfos = new List<IElevationInfo>();
                foreach (Guid id in elevationsByGuid.Keys)
                    elevationsInfos.Add(elevationsByGuid[id].CoreObject.Info);

                var partsListFailure = UpdatePartsLists(projectObject.CoreObject, elevationsInfos);
                if (partsListFailure != null)
                    return partsListFailure;
                
                var reportNameFailure = CheckReportNames(projectObject.CoreObject, detailRequest.ReportName);
                if (reportNameFailure != null)
                    return reportNameFailure;

                var elevations = new List<LogikalElevationDetail>();
                var elevationFailures = new List<string>();
                foreach (Guid id in elevationsByGuid.Keys)
                {
                    // The label falls back to the guid text if the elevation's name cannot be
                    // read, so failure messages always identify the elevation.
                    var label = id.ToString();
                    try { label = elevationsByGuid[id].CoreObject.Info.Name; }
                    catch (Exception ex) { DoLog($"Cannot read name of elevation [{id}]: {ex.Message}"); }
                    try
                    {
                        var detail = ElevationDetails(projectObject.CoreObject, elevationsByGuid[id], detailRequest.ReportName);
                        elevations.Add(detail);
                    }
                    catch (Exception ex)
                    {
                        DoLog($"Elevation [{label}] failed: {ex.Message}");
                        elevationFailures.Add($"{label}: {ex.Message}");
                    }
                }

                if (elevationFailures.Count > 0)
                    return new LogikalErrorResponse()
                    {
                        Status = LogikalStatus.ERROR,
                        Message = $"{elevationFailures.Count} of {elevationsByGuid.Count} elevations could not be retrieved:\n\n" + string.Join("\n\n", elevationFailures)
                    };
                
                return new LogikalElevationDetailResponse<LogikalElevationDetail, LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier,
                LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>()
                {
                    Elevations = elevations.ToArray()
                };
            }
            catch (Exception ex)
            {
                return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = ex.Message + "\n\n" + ex.StackTrace };
            }
        }

        /// <summary>
        /// Joins the non-blank restriction reasons with "; ". A null info or null restrictions
        /// collection yields an empty string, which callers treat as "no detail".
        /// </summary>
        private string RestrictionText(IOperationInfo? info)
        {
            if (info == null || info.Restrictions == null)
                return "";

            var restrictions = new List<string>();
            foreach (var restriction in info.Restrictions)
            {
                if (!string.IsNullOrWhiteSpace(restriction.Reason))
                    restrictions.Add(restriction.Reason);
            }

            return string.Join("; ", restrictions);
        }

        /// <summary>
        /// Returns null on success or an error response on refusal or failure. An empty list
        /// returns null without contacting Logikal. The wait notifier starts before
        /// BeginUpdatePartsLists so a slow calculation triggers PartsListTakingTooLong, and the
        /// finally block stops it on every exit, including exceptions.
        /// </summary>
        private LogikalResponse? UpdatePartsLists(IProjectUi project, List<IElevationInfo> elevationInfos)
        {
            if (elevationInfos.Count == 0)
                return null;

            var canUpdate = project.CanBeginUpdatePartsLists(elevationInfos);
            if (!canUpdate.CanExecute)
            {
                string restrictions = RestrictionText(canUpdate);
                DoLog($"CanBeginUpdatePartsLists denied: {restrictions}");
                return new LogikalErrorResponse()
                {
                    Status = LogikalStatus.RESTRICTED,
                    Message = "Logikal will not calculate the part list for these elevations." +
                              (string.IsNullOrWhiteSpace(restrictions) ? "" : "\n\n" + restrictions)
                };
            }

            DoLog($"Updating parts lists for {elevationInfos.Count} elevation(s)");

            var timer = new LogikalWaitNotifier(PartsListWaitThreshold);
            timer.Elapsed += PartsListTakingTooLong;
            timer.Start();

            try
            {
                // The using declaration disposes the operation at the end of the try block, after
                // EndUpdatePartsLists has finished with its SynchronizedOperation.
                using var _operation = project.BeginUpdatePartsLists(elevationInfos);

                if (_operation.OperationCode != OperationCode.SUCCESS)
                {
                    DoLog($"BeginUpdatePartsLists returned {_operation.OperationCode}");
                    return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = $"Could not start the part list calculation ({_operation.OperationCode})." };
                }

                // EndUpdatePartsLists runs on a thread-pool task while this thread blocks on
                // Result. The notifier keeps running during that wait.
                var stepResult = Task.Run(() => project.EndUpdatePartsLists(_operation.SynchronizedOperation)).Result;
                if (stepResult.OperationCode != OperationCode.SUCCESS)
                {
                    DoLog($"EndUpdatePartsLists returned {stepResult.OperationCode}");
                    return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = "Logikal could not summarize the part list for these elevations.\n\nOpen the elevation in Logikal and check that it calculates without errors." };
                }
            }
            finally
            {
                StopWaitNotifier(timer);
            }

            DoLog("Parts lists updated");
            return null;
        }
        
        /// <summary>
        /// Splits on commas and semicolons, trims, and drops empty pieces. For example, "Elevation,
        /// Glazing;;Cut " becomes ["Elevation", "Glazing", "Cut"]. Null or whitespace gives an
        /// empty array.
        /// </summary>
        private string[] SplitReportNames(string reportName)
        {
            if (string.IsNullOrWhiteSpace(reportName))
                return new string[0];
            
            return reportName.Split(new []{',', ';'}, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Trim()).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
        }
        
        /// <summary>
        /// Checks every configured report name against the project's report list before any
        /// per-elevation work. The match is exact and case-sensitive, and all missing names are
        /// reported together in one error. It returns null when every name exists.
        /// </summary>
        private LogikalResponse? CheckReportNames(IProjectUi project, string reportName)
        {
            var reports = SplitReportNames(reportName);
            if (reports.Length == 0)
                return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = "No Design Report has been configured.\n\nPlease set one under Setup / Integrations / Logikal." };
            
            var reportable = project.CanGetReports();
            if (!reportable.CanExecute)
                return new LogikalErrorResponse() { Status = LogikalStatus.RESTRICTED, Message = "Access to Report System Denied" };
            
            using (var reportsResult = project.GetReports())
            {
                var projectreports = new List<string>(); 
                foreach (var report in reportsResult.ReportItems)
                    projectreports.Add(report.Name);

                var missing = new List<string>();
                foreach (var _name in reports)
                {
                    if (!projectreports.Any(x => string.Equals(_name, x)))
                        missing.Add(_name);
                }

                if (missing.Count > 0)
                    return new LogikalErrorResponse() { Status = LogikalStatus.ERROR, Message = $"Design Report not found in Logikal: {string.Join(", ", missing)}\nPlease correct the Design Report setting under Setup / Integrations / Logikal." };
            }

            return null;
        }

        /// <summary>
        /// Signals failure by throwing, and GetElevationDetails records the message against this
        /// elevation. Each named report is rendered as a PDF for this single elevation and stored
        /// under its configured name, so a name listed twice overwrites the same key. The
        /// parts-list SQLite data is read last.
        /// </summary>
        private LogikalElevationDetail ElevationDetails(IProjectUi project, ICoreObjectResult<IElevationUi> elevation, string reportName)
        {
            LogikalElevationDetail elevationDetail = new LogikalElevationDetail();
            PopulateElevation(elevation.CoreObject, elevationDetail);
            
            // The thumbnail and summary fields were already filled above, but a blank name still
            // throws, so that work is lost.
            if (string.IsNullOrWhiteSpace(reportName))
                throw new Exception("Report Name may not be blank!");
            
            var reportable = project.CanGetReports();
            if (!reportable.CanExecute)
                throw new Exception("Access to Report System Denied");

            var reports = SplitReportNames(reportName);

            // Get the drawings
            elevationDetail.Drawings = new Dictionary<string, byte[]>();
            using (var probeResult = project.GetReports())
            {
                var elevations = new List<IElevationInfo>() { elevation.CoreObject.Info };
                var options = new Dictionary<string, object>()
                {
                    { "EXPORT_FORMAT", "PDF" }
                };

                foreach (var name in reports)
                {
                    var report = probeResult.ReportItems.FirstOrDefault(x => string.Equals(name, x.Name));
                    if (report == null)
                    {
                        DoLog($"Report [{name}] not found. Available reports: {string.Join(", ", probeResult.ReportItems.Select(x => x.Name))}");
                        throw new Exception($"Report [{name}] not found");
                    }

                    if (!project.CanGetReport(report, elevations, options).CanExecute)
                        throw new Exception($"Access to [{name}] report denied");

                    using (var result = project.GetReport(report, elevations, options))
                    {
                        using (var stream = new MemoryStream())
                        {
                            result.Stream.CopyTo(stream);

                            elevationDetail.Drawings[name] = stream.ToArray();
                        }
                    }
                }
            }

            // Get the Parts List
            var canGetPartsList = elevation.CoreObject.CanGetPartsList();
            if (!canGetPartsList.CanExecute)
                throw new Exception("Part list is not available: " + RestrictionText(canGetPartsList));

            using (var result = elevation.CoreObject.GetPartsList())
            {
                var stream = result.Stream;

                using (var temporaryStream = new MemoryStream())
                {
                    stream.CopyTo(temporaryStream);
                    elevationDetail.SQLiteData = temporaryStream.ToArray();
                }
            }
            
            return elevationDetail;
        }

        /// <summary>
        /// Disconnect logs out and stops the proxy. Calling Dispose again just runs the empty
        /// Disconnect path.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
