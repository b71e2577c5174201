/*
 * Carries an elevation-detail exchange. The request names a project, the elevation IDs and a
 * report name. The response returns detailed elevation objects plus pairs of byte arrays keyed by
 * Guid. Both sides report LogikalMethod.ElevationDetail, so ToMessage tags them alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public class LogikalElevationDetailRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.ElevationDetail;
    }
    
    public Guid ProjectID {get;set;}
    public Guid[] IDs {get; set; }

    public string ReportName {get; set; }
    
    public LogikalElevationDetailRequest(Guid projectid, Guid[] ids, string reportname)
    {
        ProjectID = projectid;
        IDs = ids;
        ReportName = reportname;
    }
}

public class LogikalElevationDetailResponse<TElevation, TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour> : LogikalResponse
    where TElevation: ILogikalElevationDetail<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour>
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
        return LogikalMethod.ElevationDetail;
    }

    public override string ToString()
    {
        // Counts through LINQ and falls back to 0 if Elevations has been set to null.
        return $"{Elevations?.Count() ?? 0} elevations";
    }

    /// <summary>
    /// A get-only property created empty, so callers fill it in place rather than replace it. Each
    /// Guid maps to a pair of byte arrays.
    /// </summary>
    public Dictionary<Guid, System.Tuple<byte[], byte[]>> Data {get;} = new();
    /// <summary>
    /// TElevation has no new() constraint, so the default is an empty array and not a created
    /// instance.
    /// </summary>
    public TElevation[] Elevations {get; set; } = Array.Empty<TElevation>();
}
