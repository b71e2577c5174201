// Plain stand-in for the V6 estimating program's COM type library (Interop.V6, not served): the
// objects PrivaTor's V6 client creates and the members it calls. V6 is a Windows program that is
// not installed here, so creating any of its classes fails with "class not registered", as it
// does on a machine without V6.
using System.Runtime.InteropServices;

namespace V6;

internal static class NotRegistered
{
    /// <summary>REGDB_E_CLASSNOTREG, what COM answers when the class's program is not installed.</summary>
    public static COMException Fail(string name) =>
        new($"Retrieving the COM class factory for component {name} failed: Class not registered", unchecked((int)0x80040154));
}

public interface Application
{
    bool RunQuickReportToPDF(string reportFile, string reportName, object[] parameters, string outputFile, bool showProgress);
}

public interface Assembly { }
public interface Extrusion { }
public interface Gasket { }
public interface ResourceList { }
public interface CADResource { }
public interface Customer { }
public interface ObjectFactory { }
public interface ShopDrawingsGenerator { }

/// <summary>A result set: SQL is set, Open runs it, Fields reads the current row, Next moves on.</summary>
public interface Query
{
    string SQL { get; set; }
    bool Eof { get; }
    dynamic Fields { get; }
    void Open();
    void Next();
    void Close();
}

public interface Quote
{
    int QuoteNum { get; }
    string QuoteNumPref { get; }
    string QuoteNumSuff { get; }
    dynamic ItemList { get; }
    void LoadFromIDLatest(int quoteId);
    dynamic GetBomViewAsJson(object options);
}

public abstract class ComClass
{
    protected ComClass() => throw NotRegistered.Fail("V6." + GetType().Name.Replace("Class", ""));
}

public class ApplicationClass : ComClass, Application
{
    public bool RunQuickReportToPDF(string reportFile, string reportName, object[] parameters, string outputFile, bool showProgress) => false;
}

public class AssemblyClass : ComClass, Assembly { }
public class ExtrusionClass : ComClass, Extrusion { }
public class GasketClass : ComClass, Gasket { }
public class ResourceListClass : ComClass, ResourceList { }
public class CADResourceClass : ComClass, CADResource { }
public class CustomerClass : ComClass, Customer { }
public class ShopDrawingsGeneratorClass : ComClass, ShopDrawingsGenerator { }

public class QueryClass : ComClass, Query
{
    public string SQL { get; set; } = "";
    public bool Eof => true;
    public dynamic Fields => null!;
    public void Open() { }
    public void Next() { }
    public void Close() { }
}

public class QuoteClass : ComClass, Quote
{
    public int QuoteNum => 0;
    public string QuoteNumPref => "";
    public string QuoteNumSuff => "";
    public dynamic ItemList => null!;
    public void LoadFromIDLatest(int quoteId) { }
    public dynamic GetBomViewAsJson(object options) => null!;
}
