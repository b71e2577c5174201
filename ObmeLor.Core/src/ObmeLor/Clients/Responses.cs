using ObmeLor.Core;

namespace ObmeLor.Clients;

public static class Extensions
{
    /// <summary>
    /// Sets the status and returns the same response so it can be chained in a return statement.
    /// </summary>
    public static T Status<T>(this T response, StatusCode status) where T : Response
    {
        response.Status = status;
        return response;
    }
}

/// <summary>
/// Records the status code and the method of the request that failed. The request itself is not
/// kept.
/// </summary>
public class RequestException : Exception
{
    
    
    /// <summary>
    /// The StatusCode
    /// </summary>
    public StatusCode Status { get; set; }

    /// <summary>
    /// The sub-class of Request that was sent to generate this exception
    /// </summary>
    public RequestMethod Method { get; set; }

    
    /// <summary>
    /// Initialises a RequestException with the specified Message, Status, and Request
    /// </summary>
    public RequestException(string message, StatusCode status, Request request) : base(message)
    {
        this.Status = status;
        // request must not be null, or this throws NullReferenceException.
        this.Method = request.GetMethod();
    }
}
