/*
 * Represents one stored configuration row: Section names the configuration type, Key the section,
 * and Contents the serialized settings. Each setter returns early on an ordinal match, so
 * OnPropertyChanged fires only on a real change and receives the old and new values.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;
using System;

[UserTracking(false)]
[Unrecoverable]
public class GlobalSettings : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IDatabaseStoredSettings
{
    private string _Section = "";
    public string Section
    {
        get { return _Section; }
        set { if (string.Equals(_Section, value, StringComparison.Ordinal)) return; var oldValue = Section; _Section = value; var newValue = Section; OnPropertyChanged(nameof(Section), oldValue, newValue); }
    }

    private string _Key = "";
    public string Key
    {
        get { return _Key; }
        set { if (string.Equals(_Key, value, StringComparison.Ordinal)) return; var oldValue = Key; _Key = value; var newValue = Key; OnPropertyChanged(nameof(Key), oldValue, newValue); }
    }

    private string _Contents = "";
    public string Contents
    {
        get { return _Contents; }
        set { if (string.Equals(_Contents, value, StringComparison.Ordinal)) return; var oldValue = Contents; _Contents = value; var newValue = Contents; OnPropertyChanged(nameof(Contents), oldValue, newValue); }
    }

}
