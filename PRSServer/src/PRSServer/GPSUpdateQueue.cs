/*
 * Persists pending tracker updates as one binary file each in a folder, so they survive restarts
 * until the engine has saved them to the server and deleted the file. File names begin with the
 * UTC tick count at write time. GetFirstItems returns files in name order, which matches write
 * order as long as tick counts keep the same number of digits. Reading is lazy, and unreadable
 * files are skipped but left in the folder.
 */
using Selnoto.Classes;

using ObmeLor.Core;

using System.Linq.Expressions;

namespace PRSServer
{
    public class GPSUpdateQueue
    {
        public string QueuePath;

        public GPSUpdateQueue(string queuePath)
        {
            QueuePath = queuePath;
        }

        public void InitQueueFolder()
        {
            try
            {
                Directory.CreateDirectory(QueuePath);
            }
            catch (Exception e)
            {
                // The failure is wrapped with the path so start-up reports which folder could not
                // be created.
                throw new Exception("Could not create directory for device update queue: " + QueuePath, e);
            }
        }

        public int GetNumberOfItems()
        {
            // Counts every file, including ones GetFirstItems cannot read, so this can exceed what
            // is actually sendable.
            return Directory.EnumerateFiles(QueuePath).Count();
        }

        public IEnumerable<Tuple<string, GPSDeviceUpdate>?> GetFirstItems()
        {

            var filenames = Directory.EnumerateFiles(QueuePath).OrderBy(x => x);
            foreach (var filename in filenames)
            {
                GPSDeviceUpdate? deviceUpdate = null;
                try
                {
                    using (var fs = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        deviceUpdate = Serialization.ReadBinary<GPSDeviceUpdate>(fs, BinarySerializationSettings.Latest);
                }
                catch (Exception e)
                {
                    // An unreadable file is logged and skipped but not deleted, so it is tried
                    // again on every later read.
                    CoreUtils.LogException("", e, "Unable to retrieve file: " + filename);
                }
                if (deviceUpdate is not null)
                {
                    yield return Tuple.Create(filename, deviceUpdate);
                }
            }
        }

        public void QueueUpdate(GPSDeviceUpdate deviceUpdate)
        {
            var folder = QueuePath;
            // Location must be non-null. The tracker ID after the tick count keeps two updates
            // written in the same tick apart when their trackers differ.
            var filename = Path.Combine(folder, $"{DateTime.UtcNow.Ticks} - {deviceUpdate.Location!.Tracker.ID}");

            try
            {
                using (var fs = new FileStream(filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                {
                    Serialization.WriteBinary(deviceUpdate, fs, BinarySerializationSettings.Latest);
                }
            }
            catch (Exception e)
            {
                CoreUtils.LogException("", e);
                // A partly written file is removed so readers never see it, and the update is
                // dropped after being logged.
                if (File.Exists(filename))
                    File.Delete(filename);
            }
        }

        public void QueueUpdate(string auditTrail, GPSTrackerLocation location)
        {
            QueueUpdate(new GPSDeviceUpdate()
            {
                AuditTrail = auditTrail,
                Location = location
            });
        }
    }
}
