/*
 * Global web settings holding a URL and a port. Both are read and written through BaseObject's
 * GetValue and SetValue, with private fields as backing stores, and the editor sequence puts URL
 * before Port.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRSClasses;

public class WebSettings : BaseObject, IGlobalConfigurationSettings
{
    private string _url;

    [TextBoxEditor]
    [EditorSequence(1)]
    public string URL
    {
        get => GetValue<string>(typeof(string), ref _url);
        set => SetValue<string>(typeof(string), ref _url, nameof(URL), value);
    }

    private int _port;

    [IntegerEditor]
    [EditorSequence(2)]
    public int Port
    {
        get => GetValue<int>(typeof(int), ref _port);
        set => SetValue<int>(typeof(int), ref _port, nameof(Port), value);
    }
}
