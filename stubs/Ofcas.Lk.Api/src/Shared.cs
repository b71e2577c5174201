// Plain stand-in for the Logikal vendor API (Ofcas.Lk.Api, not served): results and operation
// checks as PRSLogikal reads them.
namespace Ofcas.Lk.Api.Shared;

public enum OperationCode
{
    SUCCESS,
    ERROR
}

public interface IOperationResult
{
    OperationCode OperationCode { get; }
}

public interface IRestriction
{
    string Reason { get; }
}

public interface IOperationInfo
{
    bool CanExecute { get; }
    IEnumerable<IRestriction> Restrictions { get; }
}

public interface IStreamResult : IOperationResult, IDisposable
{
    Stream Stream { get; }
}

public interface ISynchronizedOperation
{
}

public interface ISynchronizedOperationResult : IOperationResult, IDisposable
{
    ISynchronizedOperation SynchronizedOperation { get; }
}

public interface IIdentified
{
    int Id { get; }
}

public interface IReportItem
{
    int Id { get; }
    string Name { get; }
    IIdentified Category { get; }
}

public interface IReportsResult : IOperationResult, IDisposable
{
    IEnumerable<IReportItem> ReportItems { get; }
}
