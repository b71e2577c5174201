/*
 * Locates and reads the update files kept in an update folder under the common app data directory:
 * the version text, the installer and the release notes. The whole-file readers throw when a file
 * is missing, while the length and chunk readers return 0 or an empty array instead.
 */
#nullable enable
namespace ObmeLor.Server
{
    using ObmeLor.Core;
    using System.IO;

    public static class UpdateData
    {
        public static string GetUpdateVersionFile() { return Path.Combine(Core.CoreUtils.GetCommonAppData(), "update/version.txt"); }
        public static string GetUpdateInstallerFile() { return Path.Combine(Core.CoreUtils.GetCommonAppData(), "update/PrivaTorSetup.exe"); }
        public static string GetReleaseNotesFile() { return Path.Combine(Core.CoreUtils.GetCommonAppData(), "update/Release Notes.txt"); }

        public static string GetUpdateVersion() { return File.ReadAllText(GetUpdateVersionFile()); }
        public static byte[] GetUpdateInstaller() { return File.ReadAllBytes(GetUpdateInstallerFile()); }
    public static long GetUpdateInstallerLength()
    {
        var path = GetUpdateInstallerFile();
        if (!File.Exists(path))
        {
            return 0;
        }
        return new FileInfo(path).Length;
    }

    public static byte[] GetUpdateInstallerChunk(long offset, int length)
    {
        var path = GetUpdateInstallerFile();
        // Example: a negative offset, or a length of 0, returns an empty array without opening the
        // file.
        if (!File.Exists(path) || length <= 0 || offset < 0)
        {
            return Array.Empty<byte>();
        }

        // FileShare.Read lets other readers open the installer while this chunk is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (offset >= stream.Length)
        {
            return Array.Empty<byte>();
        }

        stream.Seek(offset, SeekOrigin.Begin);
        // Example: for a 1000-byte file with offset 900 and length 256, 100 bytes are read. Taking
        // the minimum with the int length keeps the cast within range.
        var remaining = (int)Math.Min(length, stream.Length - offset);
        var buffer = new byte[remaining];
        var read = 0;
        while (read < remaining)
        {
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full or the stream reports its end.
            var chunk = stream.Read(buffer, read, remaining - read);
            if (chunk == 0)
            {
                break;
            }
            read += chunk;
        }

        if (read != buffer.Length)
        {
            // Shrinks the buffer when the stream ended before all the expected bytes arrived.
            Array.Resize(ref buffer, read);
        }

        return buffer;
    }

    public static string GetReleaseNotes() { return File.ReadAllText(GetReleaseNotesFile()); }
    }
}
