/*
 * Abstract base for service settings. Each subclass reports its ServerType, which the constructor
 * turns into a default display name. CommandLineOptions renders every schema property as a
 * /Name=value switch, then appends any extras the caller supplies.
 */
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;

namespace PRSServer;

public abstract class ServerProperties : BaseObject
{
    private string _serviceAccountName;
    
    [TextBoxEditor]
    [Caption("Service Account Username")]
    [EditorSequence("Advanced",999)]
    public string Username
    {
        get => GetValue<string>(typeof(string), ref _serviceAccountName);
        set => SetValue<string>(typeof(string), ref _serviceAccountName, nameof(Username), value);
    }
    
    public abstract ServerType Type();

    /// <summary>
    /// Calls the abstract Type() from the base constructor, before any subclass constructor body
    /// runs; the shown overrides return constants. The value is written straight to _name,
    /// bypassing SetValue.
    /// </summary>
    public ServerProperties()
    {
        _name = CoreUtils.Neatify(Type().ToString());
    }

    private string _name;
    [TextBoxEditor]
    [EditorSequence(-1)]
    public string Name
    {
        get => GetValue<string>(typeof(string), ref _name);
        set => SetValue<string>(typeof(string), ref _name, nameof(Name), value);
    }
    
    public List<string> CommandLineOptions(params string[] extras)
    {
        var result = new List<string>();
        
        // Properties come in PropertySequence order, and only string values are wrapped in double
        // quotes. For example, Database "prs" gives /Database="prs", and a null string gives
        // /Database="".
        foreach (var item in DatabaseSchema.Properties(GetType()).OrderBy(x => x.PropertySequence()))
            result.Add($"/{item.Name}={((item.PropertyType == typeof(string)) ? "\"" : "" )}{item.Getter().Invoke(this)}{((item.PropertyType == typeof(string)) ? "\"" : "")}");
        
        // Extras are appended after the generated switches, unchanged and in the order given.
        foreach (var uh in extras)
            result.Add(uh);

        return result;
    }
    
}
