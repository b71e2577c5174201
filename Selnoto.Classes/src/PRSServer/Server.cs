/*
 * Describes one service entry: a key, a service name, a type and its properties object, each held
 * through BaseObject's GetValue and SetValue. ServerSettings.CreateServer fills one in from stored
 * settings and copies the name across from the properties. ToString returns Name, so the entry
 * shows as its service name wherever it is converted to text.
 */
using System;

using ObmeLor.Core;

namespace PRSServer;

public class Server : BaseObject
{
    private string _key;

    [NullEditor]
    
    public string Key
    {
        get => GetValue<string>(typeof(string), ref _key);
        set => SetValue<string>(typeof(string), ref _key, nameof(Key), value);
    }

    private string _name;

    /// <summary>
    /// The editor attribute hides Name while still marking it editable at all times.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Always)]
    [Caption("Service Name")]
    public string Name
    {
        get => GetValue<string>(typeof(string), ref _name);
        set => SetValue<string>(typeof(string), ref _name, nameof(Name), value);
    }

    private ServerType _type;

    [NullEditor]
    public ServerType Type
    {
        get => GetValue<ServerType>(typeof(ServerType), ref _type);
        set => SetValue<ServerType>(typeof(ServerType), ref _type, nameof(Type), value);
    }

    private ServerProperties _properties;

    [NullEditor]
    public ServerProperties Properties
    {
        get => GetValue<ServerProperties>(typeof(ServerProperties), ref _properties);
        set => SetValue<ServerProperties>(typeof(ServerProperties), ref _properties, nameof(Properties), value);
    }

    /// <summary>
    /// Returns null when Name has never been set, for example when CreateServer found no
    /// properties.
    /// </summary>
    public override string ToString() => Name;
}
