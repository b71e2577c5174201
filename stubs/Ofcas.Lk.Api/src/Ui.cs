// Plain stand-in for the Logikal vendor API (Ofcas.Lk.Api, not served). The API drives a Windows
// design program that is not on this machine, so starting its service proxy always fails and
// PRSLogikal answers that it cannot connect.
using Ofcas.Lk.Api.Client.Core;
using Ofcas.Lk.Api.Shared;

namespace Ofcas.Lk.Api.Client.Ui;

public interface IServiceProxyUi
{
    IOperationResult Start();
    IOperationResult Stop();
    IOperationInfo CanLogin(Dictionary<string, object> options);
    ICoreObjectResult<ILoginScopeUi> Login(Dictionary<string, object> options);
}

public interface IServiceProxyUiResult : IDisposable
{
    IServiceProxyUi ServiceProxyUi { get; }
}

public interface ILoginScopeUi
{
    IEnumerable<IProjectCenterInfo> ProjectCenterInfos { get; }
    ICoreObjectResult<IProjectCenterUi> GetProjectCenter(IProjectCenterInfo info);
    ICoreObjectResult<IProjectUi>? GetProjectByGuid(Guid guid);
}

public interface IDirectoryInfo
{
    string DirectoryName { get; }
}

public interface IProjectCenterContainer
{
    Guid Id { get; }
    ICoreObjectResults<IProjectCenterUi> GetChildren();
}

public interface IProjectCenterUi
{
    IProjectCenterUi? Parent { get; }
    IDirectoryInfo Info { get; }
    IEnumerable<IBaseProjectInfo> ChildrenInfos { get; }
    IProjectCenterContainer ProjectCenterContainer { get; }
}

public interface IProjectUi
{
    IBaseProjectInfo Info { get; }
    ICoreObjectResults<IPhaseUi> GetChildren();
    IOperationInfo CanGetReports();
    IReportsResult GetReports();
    IOperationInfo CanGetReport(IReportItem report, List<IElevationInfo> elevations, Dictionary<string, object> options);
    IStreamResult GetReport(IReportItem report, List<IElevationInfo> elevations, Dictionary<string, object> options);
    ISynchronizedOperationResult BeginGetReport(IReportItem report, List<IElevationInfo> elevations, Dictionary<string, object> options);
    IStreamResult EndGetReport(ISynchronizedOperation operation);
    IOperationInfo CanBeginUpdatePartsLists(List<IElevationInfo> elevations);
    ISynchronizedOperationResult BeginUpdatePartsLists(List<IElevationInfo> elevations);
    IOperationResult EndUpdatePartsLists(ISynchronizedOperation operation);
}

public interface IPhaseInfo
{
    string Name { get; }
}

public interface IPhaseUi
{
    IPhaseInfo Info { get; }
    IEnumerable<IElevationInfo> ChildrenInfos { get; }
    ICoreObjectResults<IElevationUi> GetChildren();
}

public interface IElevationUi : IElevation
{
    IOperationInfo CanGetPartsList();
    IStreamResult GetPartsList();
}

public static class ServiceProxyUiFactory
{
    public static IServiceProxyUiResult CreateServiceProxy(string path, string mode) => new ServiceProxy(path);

    private class ServiceProxy(string path) : IServiceProxyUiResult, IServiceProxyUi
    {
        public IServiceProxyUi ServiceProxyUi => this;

        public IOperationResult Start() => new Result(OperationCode.ERROR, $"the design program at [{path}] is not available on this machine");

        public IOperationResult Stop() => new Result(OperationCode.SUCCESS, "stopped");

        public IOperationInfo CanLogin(Dictionary<string, object> options) => throw new InvalidOperationException("Not started");

        public ICoreObjectResult<ILoginScopeUi> Login(Dictionary<string, object> options) => throw new InvalidOperationException("Not started");

        public void Dispose()
        {
        }
    }

    private record Result(OperationCode OperationCode, string Text) : IOperationResult
    {
        public override string ToString() => $"{OperationCode}: {Text}";
    }
}
