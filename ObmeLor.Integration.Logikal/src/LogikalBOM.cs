/*
 * Carries a bill-of-materials exchange. The request names a project and the elevations wanted, and
 * the response holds one BOM object whose concrete type the caller chooses. Both report
 * LogikalMethod.BOM, which ToMessage stamps on the outgoing message.
 */
using System;
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public class LogikalBOMRequest : LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.BOM;
    }

    public Guid ProjectID {get;set;}
    /// <summary>
    /// Only the constructor can set this. The array is stored as passed, so the caller's later
    /// changes to it show through.
    /// </summary>
    public Guid[] ElevationIDs {get; private set; }

    public LogikalBOMRequest(Guid projectid, Guid[] elevationids)
    {
        ProjectID = projectid;
        ElevationIDs = elevationids;
    }
}

public class LogikalBOMResponse<TBOM, TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour> : LogikalResponse
    where TBOM: ILogikalBOM<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour>,new() 
    where TDiscount: ILogikalDiscount 
    where TGroup: ILogikalGroup
    where TStyle: ILogikalStyle
    where TSupplier: ILogikalSupplier
    where TProfile: ILogikalProfile
    where TGasket: ILogikalGasket
    where TComponent: ILogikalComponent
    where TGlass: ILogikalGlass
    where TLabour: ILogikalLabour

{
    public override LogikalMethod Method()
    {   
        return LogikalMethod.BOM;
    }

    public override string ToString()
    {
        // Reports only the SQLite payload size, and 0 when that payload is null.
        return $"{BOM.SQLiteData?.Length ?? 0} bytes";
    }

    /// <summary>
    /// The new() constraint lets every response start with a default BOM instance, so BOM is not
    /// null unless someone assigns null.
    /// </summary>
    public TBOM BOM {get; set; } = new();
}
