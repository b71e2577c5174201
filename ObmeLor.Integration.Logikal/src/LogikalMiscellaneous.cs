/*
 * Defines the request and response pairs for initialize, connect, login, logout and disconnect,
 * plus error objects for both directions. Each type returns its LogikalMethod, and each response
 * gives a fixed or field-based ToString. Types that have fields carry them into the JSON payload
 * that ToMessage builds.
 */
namespace ObmeLor.Integration.Logikal;

public class LogikalConnectRequest : LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Connect;
    }
    
    public string Path {get;set;}

    public LogikalConnectRequest(string path)
    {
        Path = path;
    }
}

public class LogikalConnectResponse : LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Connect;
    }

    public override string ToString()
    {
        return "Connection Successful";
    }
}

public class LogikalDisconnectRequest : LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Disconnect;
    }
}

public class LogikalDisconnectResponse : LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Disconnect;
    }

    public override string ToString()
    {
        return "Disconnect Successful";
    }
}

public class LogikalErrorRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Error;
    }
    
    /// <summary>
    /// A flags value, so it may combine several LogikalStatus bits.
    /// </summary>
    public LogikalStatus Status { get; set; }
    
    public string Message { get; set; }

    public override string ToString()
    {
        // Prints the enum name or names, so a combined value lists each flag. An aliased value
        // shows only one of the names that share it.
        return $"{Status}: {Message}";
    }

    /// <summary>
    /// This parameterless constructor lets the type be built with an object initializer, or by a
    /// JSON deserializer, without arguments.
    /// </summary>
    public LogikalErrorRequest()
    {
        
    }

    public LogikalErrorRequest(LogikalStatus status, string message)
    {
        Status = status;
        Message = message;
    }
}

public class LogikalErrorResponse: LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Error;
    }
    
    /// <summary>
    /// LogikalResponse.Error compares this value with its status filter through HasFlag. At the
    /// default of 0 the filter always matches.
    /// </summary>
    public LogikalStatus Status { get; set; }
    
    public string Message { get; set; }

    public override string ToString()
    {
        return $"{Status}: {Message}";
    }
}

public class LogikalInitializeRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Initialize;
    }

    public override string ToString()
    {
        return "Initialize";
    }
}

public class LogikalInitializeResponse : LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Initialize;
    }

    public string Path { get; set; }

    public override string ToString()
    {
        // Returns Path as is, so the text is null until Path is set.
        return Path;
    }
}

public class LogikalLoginRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Login;
    }
}

public class LogikalLoginResponse: LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Login;
    }

    public override string ToString()
    {
        return "Login OK";
    }
}

public class LogikalLogoutRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Logout;
    }
}

public class LogikalLogoutResponse: LogikalResponse
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Logout;
    }

    public override string ToString()
    {
        return "Logout OK";
    }
}
