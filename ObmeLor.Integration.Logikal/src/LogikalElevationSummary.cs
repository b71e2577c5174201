/*
 * Asks for the elevations of one project in a given phase and returns them as summaries. The
 * request's fields are fixed by its constructor. The response starts with an empty array, so a
 * fresh one reports "0 Elevations found".
 */
using System;

namespace ObmeLor.Integration.Logikal;

public class LogikalElevationSummaryRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.ElevationSummary;
    }
    
    public Guid ProjectID {get;private set;}
    public string Phase { get; private set; }

    public LogikalElevationSummaryRequest(Guid projectid, string phase)
    {
        ProjectID = projectid;
        Phase = phase;
    }
}

public class LogikalElevationSummaryResponse<TElevation> : LogikalResponse where TElevation : ILogikalElevationSummary
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.ElevationSummary;
    }

    public override string ToString()
    {
        return $"{Elevations?.Length ?? 0} Elevations found";
    }

    public TElevation[] Elevations { get; set; } = Array.Empty<TElevation>();
}
