/*
 * Stores license content as a text entity; its NullEditor keeps Data out of import mappings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using DeviceId;
using ObmeLor.DeviceIdentifier;

namespace ObmeLor.Core;

public class License : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
{
    private string Data_ = "";

    [NullEditor]
    public string Data
    {
        get => Data_;
        set => SetProperty(ref Data_, value);
    }
}
