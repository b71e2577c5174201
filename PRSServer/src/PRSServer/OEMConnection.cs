/*
 * Handles one TCP session with a tracker device. Bytes are read asynchronously, collected, and
 * parsed into messages. A Hello records the device's product name and serial, Data requests are
 * logged and held, and a Confirm turns every held record into tracker locations, updates the
 * shared device cache, and writes each location to the update queue. Locations are produced only
 * when the serial is a cache key and a record has a valid, non-zero GPS fix. Bluetooth tags seen
 * by the device get locations at the device's position. Each read is paired with a 15-second
 * silence timer, and the session ends through Finish.
 */
using System.Net.Sockets;
using ObmeLor.Core;
using ObmeLor.DigitalMatter;
using Selnoto.Classes;

namespace PRSServer
{
    class OEMConnection
    {
        private TcpClient Client;
        private NetworkStream Stream;

        /// <summary>
        /// Receives each raw read of up to 2048 bytes; it is allocated in Run, so Run must precede
        /// any read.
        /// </summary>
        private byte[] Buffer;

        /// <summary>
        /// Holds bytes that have been read but not yet parsed; a message can span reads, so
        /// leftovers wait here for the next read.
        /// </summary>
        private List<byte> ConsolidatedBuffer;

        /// <summary>
        /// Finished is set by a zero-length read or by the silence timer and ends the read chain;
        /// Confirmed is set once a Confirm has been answered.
        /// </summary>
        private bool Finished, Confirmed;

        private Task? ReadTask;

        private GPSDeviceCache Devices;
        private GPSUpdateQueue Queue;

        /// <summary>
        /// Set by HandleHello; the serial is the cache key for the device itself and labels the log
        /// lines.
        /// </summary>
        private String? Product, Serial;

        /// <summary>
        /// A record no more than this long after the cached fix time is skipped. For example, with
        /// a cached time of 10:00:00, a record at 10:01:30 differs by 1:30 and is skipped, while
        /// one at 10:02:01 is kept; records earlier than the cached time are skipped too.
        /// </summary>
        private static TimeSpan AgeThreshold = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Cancelled by Stop so that a read continuation which has not started does not run.
        /// </summary>
        private CancellationTokenSource TokenSource = new CancellationTokenSource();

        public CompletedEvent? OnCompletion;
        public delegate void CompletedEvent();

        private List<DMDataRequest> Data = new();

        public OEMConnection(TcpClient client, GPSDeviceCache cache, GPSUpdateQueue queue)
        {
            Client = client;
            Stream = Client.GetStream();
            Devices = cache;
            Queue = queue;
        }

        private DMHelloResponse HandleHello(DMHelloRequest hello)
        {

            // Serial must be set before the Confirm arrives, since HandleRecord looks the device
            // up by it.
            Product = DMFactory.GetDeviceName(hello.ProductID);
            Serial = hello.SerialNumber.ToString();

            Logger.Send(LogType.Information, Serial, $"Hello {Product} ({Serial})");

            return new DMHelloResponse();
        }

        private DMMessage? HandleData(ObmeLor.DigitalMatter.DMDataRequest data)
        {

            Logger.Send(LogType.Information, Serial, $"{data.Records.Length} DataRecords Received");
            int i = 1;
            foreach (var record in data.Records)
            {
                Logger.Send(LogType.Information, Serial, $"- Data Record #{i}: {record.TimeStampToDateTime(record.TimeStamp):dd MMM yy hh-mm-ss} ({record.Fields.Length} Fields)");
                i++;
                foreach (var field in record.Fields)
                {
                    Logger.Send(LogType.Information, Serial, $"  [{(field.IsValid() ? "X" : " ")}] {DMFactory.GetFieldName(field.Type)}: {field}");
                }
            }

            // Data gets no answer; its records are processed only when the Confirm arrives.
            Data.Add(data);

            return null;
        }

        private GPSTrackerLocation? HandleTracker(DMGPSField gps, DMRecord record)
        {
            var statusFlags = gps.StatusFlags();
            // A fix is dropped only when it lacks the Valid flag and also carries NoSignal; any
            // other flag combination goes through.
            if (!statusFlags.Contains(GPSStatus.Valid) && statusFlags.Contains(GPSStatus.NoSignal))
            {
                Logger.Send(LogType.Information, Serial!, $"- Skipping: Invalid Signal ({Serial})");
                return null;
            }

            DateTime recordStamp = record.TimeStampToDateTime(record.TimeStamp);
            // The cached fix time is advanced only in HandleConfirm, after all records are
            // processed, so every record of this session is compared with the time from before the
            // session.
            if (recordStamp - Devices[Serial!].TimeStamp <= AgeThreshold)
            {
                Logger.Send(LogType.Information, Serial, $"- Skipping: Recent Update ({Serial}) {recordStamp - Devices[Serial!].TimeStamp:mm\\:ss}");
                return null;
            }

            var device = Devices[Serial!];

            var location = new GPSTrackerLocation();
            location.DeviceID = Serial!;
            location.Tracker.ID = device.ID;
            location.Location.Timestamp = recordStamp;
            // The raw values are divided by ten million; for example, -337000000 becomes -33.7.
            location.Location.Latitude = gps.Latitude / (double)10000000;
            location.Location.Longitude = gps.Longitude / (double)10000000;
            if (record.GetFields<DMAnalogueDataField16>().FirstOrDefault() is DMAnalogueDataField16 analogField)
            {
                // A battery strength reported by the field wins; otherwise the internal voltage
                // goes through the device's formula.
                location.BatteryLevel = analogField.BatteryStrength ?? device.CalculateBatteryLevel(analogField.InternalVoltage);
            }
            
            return location;
        }

        private GPSTrackerLocation? HandleBluetoothTag(DMGPSField gps, DMRecord record, DMBluetoothTag tag)
        {
            var deviceID = tag.ID();
            // An unknown 17-character ID of six colon-separated groups is matched by its first 15
            // characters. For example, AA:BB:CC:DD:EE:FF is cut to AA:BB:CC:DD:EE:, and the first
            // cache key with that prefix is used, if there is one.
            if(!Devices.ContainsKey(deviceID) && deviceID.Length == 17 && deviceID.Split(':').Length == 6) {
                string truncated = deviceID.Substring(0, 15);
                string match = Devices.Keys.FirstOrDefault(x => x.StartsWith(truncated)) ?? "";
                Logger.Send(LogType.Information, Serial!, $"- Truncating BT Tag: {deviceID} -> {truncated} -> {match}");

                if (!String.IsNullOrWhiteSpace(match))
                    deviceID = match;
            }
            if (!Devices.ContainsKey(deviceID))
            {
                Logger.Send(LogType.Information, Serial!, $"- Skipping: Unknown Tag ({deviceID})");
                return null;
            }

            DateTime recordStamp = record.TimeStampToDateTime(record.TimeStamp);
            // Applies the same two-minute check as HandleTracker, against the tag's own cached fix
            // time.
            if (recordStamp - Devices[deviceID!].TimeStamp <= AgeThreshold)
            {
                Logger.Send(LogType.Information, Serial, $"- Skipping: Recent Update ({deviceID}) {(recordStamp - Devices[deviceID!].TimeStamp):mm\\:ss}");
                return null;
            }

            var device = Devices[deviceID!];


            var location = new GPSTrackerLocation();
            location.DeviceID = deviceID!;
            location.Tracker.ID = device.ID;
            location.Location.Timestamp = record.TimeStampToDateTime(record.TimeStamp);
            // The tag takes the reporting device's GPS position; tag data's own coordinates are
            // only checked for zero in HandleRecord.
            location.Location.Latitude = gps.Latitude / (double)10000000;
            location.Location.Longitude = gps.Longitude / (double)10000000;

            // Only these two tag kinds set BatteryLevel here.
            if (tag is DMGuppyBluetoothTag guppyTag)
            {
                location.BatteryLevel = device.CalculateBatteryLevel(guppyTag.BatteryVoltage);
            }
            else if (tag is DMSensorNodeBluetoothTag sensorNodeTag)
            {
                location.BatteryLevel = device.CalculateBatteryLevel(sensorNodeTag.BatteryVoltage);
            }

            return location;
        }

        /// <summary>
        /// Lazily yields the device's own location first and then any tag locations. Nothing is
        /// yielded unless the serial is in the cache and the record has a valid GPS field.
        /// </summary>
        private IEnumerable<GPSTrackerLocation> HandleRecord(DMRecord record)
        {
            if (Devices.ContainsKey(Serial!))
            {
                var gpsField = record.Fields.FirstOrDefault(x => x is DMGPSField && x.IsValid());
                if (gpsField is DMGPSField gps)
                {
                    // A zero record time, latitude or longitude counts as no fix, and then neither
                    // the device nor its tags are located.
                    if (record.TimeStamp != 0 && gps.Latitude != 0 && gps.Longitude != 0)
                    {

                        var location = HandleTracker(gps, record);
                        if (location is not null)
                        {
                            yield return location;
                        }

                        foreach (var listTag in record.GetFields<DMBluetoothTagList>())
                        {
                            foreach (var tagItem in listTag.Items.Where(x => x.LogReason != 2))
                            {
                                var deviceUpdate = HandleBluetoothTag(gps, record, tagItem.Tag);
                                if (deviceUpdate is not null) yield return deviceUpdate;
                            }
                        }

                        foreach (var dataTag in record.GetFields<DMBluetoothTagData>())
                        {
                            // Tag data entries also need a LogReason other than 2 and a non-zero
                            // time and non-zero coordinates of their own.
                            if (dataTag.LogReason != 2 && dataTag.TimeStamp != 0 && dataTag.Latitude != 0 && dataTag.Longitude != 0)
                            {
                                var deviceUpdate = HandleBluetoothTag(gps, record, dataTag.Tag);
                                if (deviceUpdate is not null)
                                {
                                    yield return deviceUpdate;
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Send(LogType.Information, Serial, $"- Skipping: Invalid GPS Data ({Serial}) {(gps.TimeStamp == 0 ? "Bad TimeStamp " : "")}{(gps.Latitude == 0 ? "Bad Latitude " : "")}{(gps.Longitude == 0 ? "Bad Longitude " : "")}".Trim());
                    }
                }
                else
                {
                    Logger.Send(LogType.Information, Serial, $"- Skipping: Missing GPS Data ({Serial})");
                }
            }
            else
            {
                Logger.Send(LogType.Information, Serial, $"- Skipping: Unknown Device ({Serial})");
            }
        }

        private ObmeLor.DigitalMatter.DMConfirmResponse HandleConfirm(ObmeLor.DigitalMatter.DMConfirmRequest confirm)
        {
            Logger.Send(LogType.Information, Serial, $"Goodbye {Product} ({Serial})");

            List<GPSTrackerLocation> locations = new();
            foreach (var data in Data)
            {
                foreach (var record in data.Records)
                {
                    foreach (var location in HandleRecord(record))
                    {
                        locations.Add(location);
                    }
                }
            }

            if (locations.Any())
            {
                Logger.Send(LogType.Information, Serial, $"Sending updates ({locations.Count}): {String.Join(", ", locations.Select(x => x.DeviceID).Distinct())}");
                foreach (var location in locations)
                {
                    Logger.Send(LogType.Information, Serial, $"- Updating Device Cache: ({location.DeviceID}): {location.Location.Timestamp:yyyy-MM-dd hh:mm:ss}");
                    var device = Devices[location.DeviceID];
                    // The Device is replaced rather than changed: it keeps its ID and formula and
                    // takes the new fix time, which later sessions compare against.
                    Devices[location.DeviceID] = new Device(device.ID, location.Location.Timestamp, device.BatteryFormula);
                }
                foreach (var location in locations)
                {
                    // Each location becomes its own queue file, which the engine's timer later
                    // sends to the server.
                    Queue.QueueUpdate($"Updated by {Product} ({Serial})", location);
                }
            }

            // The Confirm is answered even when no location was produced.
            return new ObmeLor.DigitalMatter.DMConfirmResponse() { Status = 1 };
        }


        private void HandleMessage(ObmeLor.DigitalMatter.DMMessage message)
        {
            ObmeLor.DigitalMatter.DMMessage? response;
            if (message is ObmeLor.DigitalMatter.DMHelloRequest hello)
            {
                response = HandleHello(hello);
            }
            else if (message is ObmeLor.DigitalMatter.DMDataRequest data)
            {
                response = HandleData(data);
            }
            else if (message is ObmeLor.DigitalMatter.DMConfirmRequest confirm)
            {
                response = HandleConfirm(confirm);
                // Confirmed lets the silence timer close the stream instead of only marking the
                // session finished.
                Confirmed = true;
            }
            else
            {
                Logger.Send(LogType.Information, "", $"Unknown message type {message.Type}");
                response = null;
            }

            if (response != null)
            {
                // Responses are written synchronously on the continuation's thread, before the
                // next read starts.
                Stream.Write(response.EncodeArray());
            }
        }

        private void DoRead()
        {
            bool readData = false;
            // Each call issues one read, and its continuation either calls DoRead again or
            // finishes, so reads never overlap.
            ReadTask = Stream.ReadAsync(Buffer, 0, Buffer.Length).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // A read that fails after Finished was set, such as when the silence timer
                    // closed the stream, finishes quietly; any other failure is logged first.
                    if (Finished)
                    {
                        Finish();
                        return;
                    }
                    else
                    {
                        Logger.Send(LogType.Error, Environment.CurrentManagedThreadId.ToString(), CoreUtils.FormatException(t.Exception));
                        Finish();
                        return;
                    }
                }
                else
                    readData = true;

                var readLength = t.Result;
                if (readLength > 0)
                {
                    ConsolidatedBuffer.AddRange(Buffer.Take(readLength));
                    try
                    {
                        while (ConsolidatedBuffer.Count > 0)
                        {
                            ObmeLor.DigitalMatter.DMMessage? message = null;
                            try
                            {
                                var payloadLength = ObmeLor.DigitalMatter.DMFactory.PeekPayloadLength(ConsolidatedBuffer);
                                // The loop waits for more bytes only when this read filled the
                                // whole buffer and the collected bytes are fewer than the peeked
                                // payload length; after a shorter read, the bytes are parsed as
                                // they are.
                                if (readLength == Buffer.Length && ConsolidatedBuffer.Count < payloadLength)
                                {
                                    // We need to read more to satisfy this packet.  Wait for it.
                                    break;
                                }
                                message = ObmeLor.DigitalMatter.DMFactory.ParseMessage(ConsolidatedBuffer);
                            }
                            catch (Exception e)
                            {
                                // On a parse error the bytes stay in ConsolidatedBuffer, and
                                // parsing resumes after the next read.
                                Logger.Send(LogType.Error, Environment.CurrentManagedThreadId.ToString(), $"Unable to Parse Record: {e.Message} ({BitConverter.ToString(ConsolidatedBuffer.ToArray())})");
                                break;
                            }
                            if (message != null)
                            {
                                HandleMessage(message!);
                                // CheckSum + 5 bytes, taken from the handled message, are removed
                                // from the front before the loop parses again.
                                ConsolidatedBuffer.RemoveRange(0, message.CheckSum + 5);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Error, Environment.CurrentManagedThreadId.ToString(), $"{e.Message}\n{e.StackTrace}");
                    }
                }
                else
                    Finished = true;

                if (Finished)
                {
                    Finish();
                    return;
                }
                else
                    DoRead();

            }, TokenSource.Token);

            // Silence timer for this read: if 15 seconds pass without the read completing
            // successfully, the session is marked finished. Only a confirmed session also closes
            // the stream, which ends the pending read and reaches Finish through the failure path.
            Task.Delay(15000).ContinueWith(t =>
            {
                if (!readData)
                {
                    Finished = true;
                    if (Confirmed)
                    {
                        Logger.Send(LogType.Error, "", "Closing connection after 15 seconds of silence.");
                        Stream.Close();
                    }
                    else
                    {
                        // Without a Confirm the stream stays open, and the session ends when the
                        // next read completes, because Finished is now set.
                        Logger.Send(LogType.Error, "", "No data read for 15 seconds, but connection has not been confirmed.");
                    }
                }
            });
        }

        public void Run()
        {
            Buffer = new byte[2048];
            ConsolidatedBuffer = new();
            DoRead();
        }

        private void Finish()
        {
            Stream.Close();
            Client.Close();
            // OnCompletion is raised only after the socket has been closed.
            OnCompletion?.Invoke();
        }

        public void Stop()
        {
            // Cancelling first keeps a continuation that has not started from running, and closing
            // the stream ends any read still pending.
            TokenSource.Cancel();
            Stream.Close();
            Client.Close();
            try
            {
                // Waits up to one second for the read chain. A cancelled continuation surfaces as
                // a TaskCanceledException and is ignored, while any other inner exception is
                // rethrown.
                if (ReadTask?.Wait(1000) == false)
                {
                    Logger.Send(LogType.Error, "", "The thread didn't die in time.");
                }
            }
            catch (AggregateException e)
            {
                foreach (var ex in e.InnerExceptions)
                    if(ex is not TaskCanceledException) 
                        throw;
            }
            
        }
    }
}
