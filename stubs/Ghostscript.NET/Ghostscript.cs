// Stand-in for Ghostscript.NET (not served): Ghostscript is a native interpreter these machines lack, so the processor fails with an error and the piped output stays empty.
namespace Ghostscript.NET
{
    public class GhostscriptVersionInfo
    {
        public GhostscriptVersionInfo(Version version, string dllPath, string libPath, GhostscriptLicense licenseType)
        {
            Version = version; DllPath = dllPath; LibPath = libPath; LicenseType = licenseType;
        }
        public Version Version { get; }
        public string DllPath { get; }
        public string LibPath { get; }
        public GhostscriptLicense LicenseType { get; }
    }

    [Flags]
    public enum GhostscriptLicense { GPL = 1, AFPL = 2, Artifex = 4 }

    /// <summary>An anonymous pipe that Ghostscript writes its output to; Data is what it wrote.</summary>
    public class GhostscriptPipedOutput : IDisposable
    {
        private readonly System.IO.Pipes.AnonymousPipeServerStream _pipe = new(System.IO.Pipes.PipeDirection.In, System.IO.HandleInheritability.Inheritable);
        public string ClientHandle => _pipe.GetClientHandleAsString();
        public byte[] Data { get; private set; } = Array.Empty<byte>();
        public void Dispose() => _pipe.Dispose();
    }
}

namespace Ghostscript.NET.Processor
{
    public class GhostscriptProcessor : IDisposable
    {
        public GhostscriptProcessor(GhostscriptVersionInfo version, bool fromMemory) { Version = version; }
        public GhostscriptVersionInfo Version { get; }

        public void StartProcessing(string[] args, object? stdIO)
            => throw new InvalidOperationException($"Ghostscript ({Version.DllPath}) is not installed on this machine.");

        public void Dispose() { }
    }
}
