/*
 * Groups the navigation exchanges: project centres, one project by ID, projects by job number, and
 * the phases of a project. Each request and its response return the same LogikalMethod value, and
 * each response's ToString gives a short text summary.
 */
using System;

namespace ObmeLor.Integration.Logikal;

public class LogikalProjectCentresRequest : LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.ProjectCentres;
    }
}

public class LogikalProjectCentresResponse<TProjectCentre, TProject> : LogikalResponse
    where TProjectCentre: ILogikalProjectCentre<TProject>
    where TProject: ILogikalProject
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.ProjectCentres;
    }

    /// <summary>
    /// Has no initializer, so it stays null until filled. ToString treats null as 0.
    /// </summary>
    public TProjectCentre[] ProjectCentres { get; set; }

    public override string ToString()
    {
        return $"{ProjectCentres?.Length ?? 0} Project Centres found";
    }
}

public class LogikalProjectRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Project;
    }
    public Guid ProjectID {get;private set;}

    public LogikalProjectRequest(Guid projectid)
    {
        ProjectID = projectid;
    }
}

public class LogikalProjectResponse<TProject> : LogikalResponse where TProject: ILogikalProject, new()
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Project;
    }

    public override string ToString()
    {
        // Reads Project without a null check. The new() initializer supplies an instance, so a
        // fresh response prints that instance's default ID and Title.
        return $"Found Project [{Project.ID}]: [{Project.Title}]";
    }

    public TProject Project {get; set; } = new();
}

public class LogikalProjectsRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Projects;
    }

    /// <summary>
    /// Only the constructor can set this.
    /// </summary>
    public string JobNumber { get; private set; }

    public LogikalProjectsRequest(string jobnumber)
    {
        JobNumber = jobnumber;
    }
}

public class LogikalProjectsResponse<TProject> : LogikalResponse where TProject: ILogikalProject
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Projects;
    }

    /// <summary>
    /// Null until set, like ProjectCentres. ToString reports 0 in that case.
    /// </summary>
    public TProject[] Projects { get; set; }

    public override string ToString()
    {
        return $"{Projects?.Length ?? 0} Projects found";
    }
}

public class LogikalPhasesRequest: LogikalRequest
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Phases;
    }

    /// <summary>
    /// Unlike the other requests here, this ID has a public setter and can change after
    /// construction.
    /// </summary>
    public Guid ProjectID { get; set; }

    public LogikalPhasesRequest(Guid projectid)
    {
        ProjectID = projectid;
    }
}

public class LogikalPhasesResponse<TPhase> : LogikalResponse where TPhase: ILogikalPhase
{
    public override LogikalMethod Method()
    {
        return LogikalMethod.Phases;
    }

    /// <summary>
    /// Null until set, in which case ToString reports "0 Phases found".
    /// </summary>
    public TPhase[] Phases { get; set; }

    public override string ToString()
    {
        return $"{Phases?.Length ?? 0} Phases found";
    }
}
