/*
 * Describes a fully detailed elevation. It inherits the Logikal BOM contract with the same nine
 * type parameters, and the elevation summary, so one object carries the summary fields, the BOM
 * byte payloads and a set of drawings keyed by string.
 */
using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public interface ILogikalElevationDetail<
    TDiscount, 
    TGroup, 
    TStyle, 
    TSupplier, 
    TProfile, 
    TGasket, 
    TComponent, 
    TGlass, 
    TLabour> :
    ILogikalBOM<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour>,
    ILogikalElevationSummary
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
    public Dictionary<string,byte[]> Drawings { get;set;}
}
