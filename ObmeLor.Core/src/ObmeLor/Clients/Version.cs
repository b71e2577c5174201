/*
 * Request and response pairs for the server's version string, release notes and installer bytes.
 * Each request only reports its method. Each response writes the base fields and then its own
 * value, and reads them back in the same order.
 */
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class VersionRequest : Request, ISerializeBinary
{
    public override RequestMethod GetMethod() => RequestMethod.Version;
}

public class VersionResponse : Response, ISerializeBinary
{
    /// <summary>
    /// Defaults to an empty string, so a response that is never filled in still has a string to
    /// write.
    /// </summary>
    public string Version { get; set; } = "";

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Version);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Version = reader.ReadString();
    }
}

public class ReleaseNotesRequest : Request, ISerializeBinary
{
    public override RequestMethod GetMethod() => RequestMethod.ReleaseNotes;
}

public class ReleaseNotesResponse : Response, ISerializeBinary
{
    public string ReleaseNotes { get; set; } = "";
    
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(ReleaseNotes);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        ReleaseNotes = reader.ReadString();
    }
}

public class InstallerRequest : Request, ISerializeBinary
{
    public override RequestMethod GetMethod() => RequestMethod.Installer;
}

public class InstallerResponse : Response, ISerializeBinary
{
    public byte[] Installer { get; set; }
    
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        // A null installer is written as length 0. DeserializeBinary turns any zero-length array
        // back into null, so an empty array that is sent also arrives as null.
        if (Installer != null)
        {
            writer.Write(Installer.Length);
            writer.Write(Installer);
        }
        else
            writer.Write(0);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Installer = reader.ReadBytes(reader.ReadInt32());
        if (Installer.Length == 0)
        {
            Installer = null;
        }
    }
}
