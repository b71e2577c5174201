// Plain stand-in for the Logikal vendor API (Ofcas.Lk.Api, not served): the design program's
// objects as PRSLogikal reads them. Nothing here creates them, since the program never starts.
using Ofcas.Lk.Api.Shared;

namespace Ofcas.Lk.Api.Client.Core;

public interface ICoreObjectResult<out T> : IOperationResult, IDisposable
{
    T CoreObject { get; }
}

public interface ICoreObjectResults<out T>
{
    IEnumerable<ICoreObjectResult<T>> CoreObjectResults { get; }
}

public interface IProjectInfo
{
    string JobNumber { get; }
    string OfferNumber { get; }
}

public interface IBaseProjectInfo
{
    Guid Guid { get; }
    string Name { get; }
    string PersonInCharge { get; }
    string Path { get; }
    DateTime CreatedDateTime { get; }
    DateTime LastChangedDateTime { get; }
    IProjectInfo AsProjectInfo();
}

public interface IElevationInfo
{
    Guid Guid { get; }
    string Name { get; }
    string SystemDescription { get; }
    string ModelDescription { get; }
    string Size { get; }
    double Amount { get; }
    bool IsInRecycleBin { get; }
}

public interface IElevation
{
    IElevationInfo Info { get; }
    IStreamResult GetThumbnail(Dictionary<string, object> options);
}

public interface IProjectCenterInfo
{
    IIdentified Type { get; }
}
