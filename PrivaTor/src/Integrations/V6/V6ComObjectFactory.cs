using System;
using System.CodeDom.Compiler;
using System.Windows;

namespace PrivaTor.Integrations.V6;

[GeneratedCode("Attribute misused to ignore code analysis", "15.0.0.0")]
internal class ComObject<T>
{
    public T Instance { get; }

    public ComObject(T instance)
    {
        Instance = instance;
    }
}

[GeneratedCode("Attribute misused to ignore code analysis", "15.0.0.0")]
internal static class V6ComObjectFactory
{
    public const bool DeveloperMode = true;

    public static ComObject<global::V6.Application> MakeApplication()
    {
        return new(new global::V6.ApplicationClass());
    }

    public static ComObject<global::V6.Assembly> MakeAssembly()
    {
        return new(new global::V6.AssemblyClass());
    }

    public static ComObject<global::V6.Extrusion> MakeExtrusion()
    {
        return new(new global::V6.ExtrusionClass());
    }

    public static ComObject<global::V6.Gasket> MakeGasket()
    {
        return new(new global::V6.GasketClass());
    }

    public static ComObject<global::V6.ResourceList> MakeResourceList()
    {
        return new(new global::V6.ResourceListClass());
    }

    public static ComObject<global::V6.Query> MakeQuery()
    {
        return new(new global::V6.QueryClass());
    }

    public static ComObject<global::V6.CADResource> MakeCadResource()
    {
        return new(new global::V6.CADResourceClass());
    }

    public static ComObject<global::V6.Quote> MakeQuote()
    {
        return new(new global::V6.QuoteClass());
    }

    public static ComObject<global::V6.Customer> MakeCustomer()
    {
        return new(new global::V6.CustomerClass());
    }

    public static ComObject<global::V6.ObjectFactory> MakeObjectFactory()
    {
        return new((global::V6.ObjectFactory)Activator.CreateInstance(Type.GetTypeFromProgID("V6.ObjectFactory")));
    }

    public static ComObject<global::V6.ShopDrawingsGenerator> MakeShopDrawingsGenerator()
    {
        return new(new global::V6.ShopDrawingsGeneratorClass());
    }

    internal static ComObject<T> Cast<T>(object v6ComObject)
    {
        return new(((T)v6ComObject));
    }

    public static void CheckDeveloperMode(Action<string> echoAction, bool showMessageBox)
    {
        echoAction("#######################################################");
        echoAction("##                                                   ##");
        echoAction("##                   WARNING!                        ##");
        echoAction("##                                                   ##");
        echoAction("#######################################################");
        echoAction("");
        echoAction("WARNING! \n" +
                   "This is a special developer build of the plugin. Do not use it! It won't work properly when communicating with V6.");
        echoAction("");
        if (showMessageBox && System.Diagnostics.Process.GetProcessesByName("devenv").Length == 0)
            MessageBox.Show(
                "WARNING! \n" +
                "This is a special developer build of the plugin. Do not use it! It won't work properly when communicating with V6.",
                "MD", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
