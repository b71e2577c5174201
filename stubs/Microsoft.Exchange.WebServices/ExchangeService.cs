// Stand-in for the Exchange Web Services managed API's service client (the package is not served
// here and no Exchange server can be had). It keeps the settings ObmeLor.Mail gives it; every call
// that would reach the server fails with ServiceRequestException, as an unreachable server does:
// synchronous calls throw, and calls that return a task return a faulted one.
using System;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data;

public enum ExchangeVersion
{
    Exchange2007_SP1,
    Exchange2010,
    Exchange2013
}

public enum TraceFlags
{
    All
}

public interface ITraceListener
{
    void Trace(string traceType, string traceMessage);
}

public record WebCredentials(string UserName, string Password, string Domain = null);

public class ServiceRequestException : Exception
{
    public ServiceRequestException(string message) : base(message)
    {
    }

    internal static ServiceRequestException NoServer() =>
        new("Exchange Web Services stand-in: there is no Exchange server in this build.");

    internal static Task Failed() => Task.FromException(NoServer());

    internal static Task<T> Failed<T>() => Task.FromException<T>(NoServer());
}

public class ExchangeService
{
    public ExchangeService(ExchangeVersion version)
    {
    }

    public int Timeout { get; set; }
    public ITraceListener TraceListener { get; set; }
    public TraceFlags TraceFlags { get; set; }
    public bool TraceEnabled { get; set; }
    public bool UseDefaultCredentials { get; set; }
    public WebCredentials Credentials { get; set; }
    public Uri Url { get; set; }

    public void AutodiscoverUrl(string emailAddress, Func<string, bool> redirectionUrlValidationCallback) =>
        throw ServiceRequestException.NoServer();

    public Task<FindFoldersResults> FindFolders(WellKnownFolderName parentFolderName, FolderView view) =>
        ServiceRequestException.Failed<FindFoldersResults>();

    public Task<FindFoldersResults> FindFolders(FolderId parentFolderId, FolderView view) =>
        ServiceRequestException.Failed<FindFoldersResults>();
}
