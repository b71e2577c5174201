/*
 * Runs the GPS service: after connecting to the server, it starts a required OEM TCP listener and
 * an optional Sigfox listener, which share the device cache and the disk-backed update queue. The
 * listeners turn device messages into location files on disk, and a timer sends those files to the
 * server, one per tick, deleting each file after a successful save. QueueLock guards the
 * read-ahead batch and InFlightFiles, because timer ticks and save callbacks run on pool threads
 * and can overlap. Configure must run before Run, since it creates the queue that everything else
 * uses.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DigitalMatter;

using PRS.Shared;
using PRSServer.Engines;
using PRSServices;

using System.Timers;

namespace PRSServer
{
    public class GPSEngine : Engine<GPSServerProperties>
    {
        private GPSDeviceCache DeviceCache = new();
        private Listener<SigfoxHandler, SigfoxHandlerProperties>? sigfoxListener;
        private OEMListener? oemListener;
        /// <summary>
        /// Holds up to 50 queue files read ahead from disk; UpdateServer takes one per tick and
        /// reads from disk again when the batch is empty.
        /// </summary>
        private Queue<Tuple<string, GPSDeviceUpdate>> LocationQueueCache = new();

        private readonly object QueueLock = new();

        /// <summary>
        /// Files whose save has been sent but has not yet completed; these are not loaded again.
        /// </summary>
        private readonly HashSet<string> InFlightFiles = new();

        private System.Timers.Timer? RefreshDevicesTimer;

        private System.Timers.Timer? UpdateServerTimer;
        /// <summary>
        /// Created in Configure; Run and the listener start-up methods assume it is already set.
        /// </summary>
        private GPSUpdateQueue? UpdateQueue;

        public override void Configure(Server server)
        {
            base.Configure(server);
            UpdateQueue = new GPSUpdateQueue(Path.Combine(AppDataFolder, "device_queue"));
            Logger.Send(LogType.Information, "", "Queue Folder is " + UpdateQueue.QueuePath);
        }

        private void StartOEMListener()
        {
            // The OEM listener is required, so a missing port aborts start-up, whereas the Sigfox
            // listener below is optional and only logs when its port is missing.
            if (Properties.ListenPort == 0)
                throw new Exception("Error: OEM Listen Port not Specified\n");
            
            Logger.Send(LogType.Information, "", "Starting OEM Listener on port " + Properties.ListenPort);
            oemListener = new OEMListener(Properties.ListenPort, DeviceCache, UpdateQueue!);
            oemListener.Start();
            Logger.Send(LogType.Information, "", "OEM Listener started on port " + Properties.ListenPort);
        }

        private void StartSigfoxListener()
        {
            if (Properties.SigfoxListenPort == 0)
            {
                Logger.Send(LogType.Information, "", "No Sigfox listen port specified\n");
                return;
            }

            sigfoxListener = new Listener<SigfoxHandler, SigfoxHandlerProperties>(new SigfoxHandlerProperties(DeviceCache, UpdateQueue));
            sigfoxListener.InitPort((ushort)Properties.SigfoxListenPort);

            Logger.Send(LogType.Information, "", "Starting Sigfox Listener on port " + Properties.SigfoxListenPort);
            sigfoxListener.Start();
            Logger.Send(LogType.Information, "", "Sigfox Listener started on port " + Properties.SigfoxListenPort);
        }

        private void StartUpdateServerTask()
        {
            // Properties.UpdateTimer is the interval in milliseconds between ticks, and each tick
            // sends at most one update.
            UpdateServerTimer = new System.Timers.Timer(Properties.UpdateTimer);
            UpdateServerTimer.Elapsed += (object? o, ElapsedEventArgs e) => { UpdateServer(); };
            UpdateServerTimer.Start();
        }

        private void GetLocationQueue(int nLocations)
        {
            LocationQueueCache.EnsureCapacity(LocationQueueCache.Count + nLocations);
            // Files whose save is still pending are skipped so the same location is not sent
            // twice; the lazy read stops after nLocations readable files.
            foreach (var item in UpdateQueue!.GetFirstItems().Where(x => !InFlightFiles.Contains(x!.Item1)).Take(nLocations))
            {
                LocationQueueCache.Enqueue(item!);
            }
        }

        private void UpdateServer()
        {
            // Nothing is taken from the queue while there is no connected transport, so queued
            // files wait on disk.
            if (Transport?.IsConnected() != true) return;

            string filename;
            GPSDeviceUpdate update;
            lock (QueueLock)
            {
                if (LocationQueueCache.Count == 0)
                    GetLocationQueue(50);

                if (LocationQueueCache.Count == 0)
                    return;

                (filename, update) = LocationQueueCache.Dequeue();
                // The file is marked in flight inside the lock, so an overlapping tick that
                // refills the batch cannot pick it again.
                InFlightFiles.Add(filename);
            }

            {
                Logger.Send(LogType.Information, "", $"Updating Server ({UpdateQueue!.GetNumberOfItems()}): {update.Location.DeviceID} - {update.AuditTrail}");
                new Client<GPSTrackerLocation>().Save(update.Location, update.AuditTrail, (_, exception) =>
                {
                    if (exception != null)
                    {
                        Logger.Send(LogType.Error, "", $"Error saving GPS Tracker Location ({update.AuditTrail}): {CoreUtils.FormatException(exception)}");
                        // On failure the file stays on disk and the batch is cleared, so the next
                        // tick reads again from the oldest file and retries this one.
                        lock (QueueLock)
                        {
                            InFlightFiles.Remove(filename);
                            LocationQueueCache.Clear();
                        }
                        return;
                    }
                    try
                    {
                        // The file is deleted before it leaves InFlightFiles, so a refill in
                        // between cannot load it again; if the delete fails, the file remains and
                        // is sent again on a later pass.
                        File.Delete(filename);
                    }
                    catch
                    {
                        // No concern
                    }
                    lock (QueueLock)
                    {
                        InFlightFiles.Remove(filename);
                    }
                });
            }
        }

        public override void Run()
        {
            if (String.IsNullOrWhiteSpace(Properties.Server))
            {
                Logger.Send(LogType.Error, "", "Server is blank!");
                return;
            }
            Logger.Send(LogType.Information, "", "Registering Classes");
            CoreUtils.RegisterClasses();
            SelnotoUtils.RegisterClasses();
            PRSSharedUtils.RegisterClasses();

            InitialiseConnection(Properties.Server, ObmeLor.Core.Platform.Other);

            // The queue folder must exist before the listeners write to it and the update timer
            // reads it.
            UpdateQueue!.InitQueueFolder();

            DeviceCache.Refresh();

            // 300000 ms is five minutes, and each refresh also resets every cached fix time to
            // DateTime.MinValue.
            RefreshDevicesTimer = new System.Timers.Timer(300000);
            RefreshDevicesTimer.Elapsed += (object? o, ElapsedEventArgs e) => { DeviceCache.Refresh(); }; ;
            RefreshDevicesTimer.Start();

            DMFactory.Initialise(Properties.DumpFormat, Properties.DumpFile);

            StartOEMListener();
            StartSigfoxListener();
            StartUpdateServerTask();
        }

        public override void Stop()
        {
            oemListener!.Stop();
            // The Sigfox listener exists only when a port was configured, hence the null check.
            if (sigfoxListener != null)
                sigfoxListener.Stop();
            
            UpdateServerTimer!.Stop();
            RefreshDevicesTimer!.Stop();
        }
    }
}
