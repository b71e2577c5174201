/*
 * Describes a bill of materials that meets both the Quaravel BOM contract and the integration BOM
 * contract. It binds each of the nine type parameters to its Logikal-specific interface and adds
 * two raw byte payloads.
 */
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public interface ILogikalBOM<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour> :
    IQuaravelBOM<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour>,
    IIntegrationBOM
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
    /// <summary>
    /// Raw SQLite bytes. LogikalBOMResponse.ToString reports their length.
    /// </summary>
    public byte[] SQLiteData { get; set; }
    public byte[] ExcelData { get; set; }
}
