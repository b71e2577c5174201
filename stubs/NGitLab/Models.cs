// Stand-in for the NGitLab package's models (package not served here): the request and answer
// bodies of the GitLab REST API v4 calls that GitLabClient makes, named in snake case on the wire.
namespace NGitLab.Models;

/// <summary>
/// A project named by its numeric id or by its "group/project" path.
/// </summary>
public readonly struct ProjectId
{
    public ProjectId(long id) => Path = id.ToString();

    public ProjectId(string path) => Path = Uri.EscapeDataString(path);

    internal string Path { get; }
}

public class BranchCreate
{
    public string Name { get; set; } = "";
    public string Ref { get; set; } = "";
}

public class Branch
{
    public string Name { get; set; } = "";
    public Commit? Commit { get; set; }
}

public class Commit
{
    public string Id { get; set; } = "";
}

public class CompareQuery(string source, string target)
{
    public string Source { get; } = source;
    public string Target { get; } = target;
}

public class CompareResults
{
    public Commit[]? Commits { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("diffs")]
    public System.Text.Json.JsonElement[]? Diff { get; set; }
}

public class MergeRequestCreate
{
    public string SourceBranch { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public bool RemoveSourceBranch { get; set; }
    public long? AssigneeId { get; set; }
    public long[]? ReviewerIds { get; set; }
}

public class MergeRequestMerge
{
    public string? MergeCommitMessage { get; set; }
    public bool? ShouldRemoveSourceBranch { get; set; }
    public bool? Squash { get; set; }
}

public enum MergeRequestState
{
    Opened,
    Closed,
    Merged,
    Locked
}

public class MergeRequest
{
    public long Iid { get; set; }
    public string Title { get; set; } = "";
    public string SourceBranch { get; set; } = "";
    public string TargetBranch { get; set; } = "";
    public MergeRequestState State { get; set; }
    public string? WebUrl { get; set; }
}
