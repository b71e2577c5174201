/*
 * Wraps a GitLab client to create branches, compare refs, and open and accept merge requests.
 * Results come back as small objects holding plain strings and counts instead of library models.
 * Each operation checks its text arguments, resolves the project through ToProjectId and makes one
 * client call. The Async variants run the synchronous method on the thread pool with Task.Run,
 * where the token only prevents the task from starting if it is cancelled first.
 */
using NGitLab;
using NGitLab.Models;

namespace ObmeLor.Scripting;

public class GitBranchResult
{
    public string Name { get; init; } = "";
    public string Commit { get; init; } = "";
}

public class GitMergeRequestResult
{
    public long Iid { get; init; }
    public string Title { get; init; } = "";
    public string SourceBranch { get; init; } = "";
    public string TargetBranch { get; init; } = "";
    public string State { get; init; } = "";
    public string? WebUrl { get; init; }
}

public class GitCompareResult
{
    public int Commits { get; init; }
    public int ChangedFiles { get; init; }
    /// <summary>
    /// Both counts must be zero, e.g. 0 commits and 0 files gives true, but 0 commits with 2
    /// changed files gives false.
    /// </summary>
    public bool IsEmpty => Commits == 0 && ChangedFiles == 0;
}

public class GitService
{
    private readonly IGitLabClient _client;
    
    /// <summary>
    /// Both values are checked before a client is built, so blank input fails with
    /// ArgumentException here rather than on the first request.
    /// </summary>
    public GitService(string hostUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(hostUrl))
            throw new ArgumentException("Host URL is required.", nameof(hostUrl));
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Access token is required.", nameof(token));

        _client = new GitLabClient(hostUrl, token);
    }

    /// <summary>
    /// Accepts any IGitLabClient implementation; null is rejected immediately.
    /// </summary>
    public GitService(IGitLabClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    private static ProjectId ToProjectId(string project)
    {
        // Every operation passes its project through here, so a blank project always fails with
        // the same message; e.g. "42" becomes id 42, while "team/app" stays a path.
        if (string.IsNullOrWhiteSpace(project))
            throw new ArgumentException("Project id or path is required.", nameof(project));

        // Numeric ids resolve as IDs; anything else is treated as "group/project" path.
        return long.TryParse(project, out var id) ? new ProjectId(id) : new ProjectId(project);
    }
    
    /// <summary>
    /// Create a branch in a project. The branch is cut from <paramref name="fromRef"/> — a branch name,
    /// tag, or commit SHA.
    /// </summary>
    public GitBranchResult CreateBranch(string project, string branchName, string fromRef)
    {
        // These checks run before ToProjectId, so a blank branch name is reported even when the
        // project is blank too.
        if (string.IsNullOrWhiteSpace(branchName))
            throw new ArgumentException("Branch name is required.", nameof(branchName));
        if (string.IsNullOrWhiteSpace(fromRef))
            throw new ArgumentException("Source ref is required.", nameof(fromRef));

        var branch = _client.GetRepository(ToProjectId(project)).Branches.Create(
            new BranchCreate { Name = branchName, Ref = fromRef });
        // Commit falls back to an empty string when the returned branch has no commit.
        return new GitBranchResult { Name = branch.Name, Commit = branch.Commit?.Id.ToString() ?? "" };
    }

    /// <summary>
    /// Validation exceptions from CreateBranch surface when the task is awaited, not when this
    /// method is called.
    /// </summary>
    public Task<GitBranchResult> CreateBranchAsync(string project, string branchName, string fromRef,
        CancellationToken cancellation = default) =>
        Task.Run(() => CreateBranch(project, branchName, fromRef), cancellation);

    /// <summary>
    /// Compare two refs in a project and report how many commits/changed files.
    /// </summary>
    public GitCompareResult CompareBranches(string project, string fromRef, string toRef)
    {
        if (string.IsNullOrWhiteSpace(fromRef))
            throw new ArgumentException("From ref is required.", nameof(fromRef));
        if (string.IsNullOrWhiteSpace(toRef))
            throw new ArgumentException("To ref is required.", nameof(toRef));

        var result = _client.GetRepository(ToProjectId(project)).Compare(new CompareQuery(fromRef, toRef));
        // A null Commits or Diff array counts as zero, so IsEmpty holds when the API returns
        // neither.
        return new GitCompareResult { Commits = result.Commits?.Length ?? 0, ChangedFiles = result.Diff?.Length ?? 0 };
    }
    
    /// <summary>
    /// Open a merge request in a project.
    /// </summary>
    public GitMergeRequestResult CreateMergeRequest(
        string project,
        string sourceBranch,
        string targetBranch,
        string title,
        string? description = null,
        bool removeSourceBranch = false,
        long? assigneeId = null,
        long? reviewerId = null)
    {
        if (string.IsNullOrWhiteSpace(sourceBranch))
            throw new ArgumentException("Source branch is required.", nameof(sourceBranch));
        if (string.IsNullOrWhiteSpace(targetBranch))
            throw new ArgumentException("Target branch is required.", nameof(targetBranch));
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required.", nameof(title));
        
        var mergeRequests = _client.GetMergeRequest(ToProjectId(project));
        // A single optional reviewer becomes a one-element ReviewerIds list; when there is none,
        // ReviewerIds stays null.
        var request = new MergeRequestCreate
        {
            SourceBranch = sourceBranch,
            TargetBranch = targetBranch,
            Title = title,
            Description = description,
            RemoveSourceBranch = removeSourceBranch,
            AssigneeId = assigneeId,
            ReviewerIds = reviewerId.HasValue ? [reviewerId.Value] : null
        };

        // The created merge request is converted by ToResult, the same mapping MergeMergeRequest
        // uses.
        var created = mergeRequests.Create(request);
        return ToResult(created);
    }

    public Task<GitMergeRequestResult> CreateMergeRequestAsync(
        string project,
        string sourceBranch,
        string targetBranch,
        string title,
        string? description = null,
        bool removeSourceBranch = false,
        long? assigneeId = null,
        long? reviewerId = null,
        CancellationToken cancellation = default) =>
        Task.Run(() => CreateMergeRequest(project, sourceBranch, targetBranch, title, description,
            removeSourceBranch, assigneeId, reviewerId), cancellation);

    /// <summary>
    /// Merge (accept) an existing merge request in a project.
    /// </summary>
    public GitMergeRequestResult MergeMergeRequest(
        string project,
        long mergeRequestIid,
        string? mergeCommitMessage = null,
        bool removeSourceBranch = false,
        bool squash = false)
    {
        // Only the project is validated here; the iid and the optional message go to Accept
        // unchanged.
        var mergeRequests = _client.GetMergeRequest(ToProjectId(project));
        var merge = new MergeRequestMerge
        {
            MergeCommitMessage = mergeCommitMessage,
            ShouldRemoveSourceBranch = removeSourceBranch,
            Squash = squash
        };

        // The iid identifies the merge request within this project, not across the instance.
        var merged = mergeRequests.Accept(mergeRequestIid, merge);
        return ToResult(merged);
    }

    /// <summary>
    /// Uses the same Task.Run wrapping as the other Async methods, so failures appear when the task
    /// is awaited.
    /// </summary>
    public Task<GitMergeRequestResult> MergeMergeRequestAsync(
        string project,
        long mergeRequestIid,
        string? mergeCommitMessage = null,
        bool removeSourceBranch = false,
        bool squash = false,
        CancellationToken cancellation = default) =>
        Task.Run(() => MergeMergeRequest(project, mergeRequestIid, mergeCommitMessage, removeSourceBranch, squash),
            cancellation);

    /// <summary>
    /// The State enum is stored as its name string, and WebUrl may stay null.
    /// </summary>
    private static GitMergeRequestResult ToResult(MergeRequest mr) =>
        new()
        {
            Iid = mr.Iid,
            Title = mr.Title,
            SourceBranch = mr.SourceBranch,
            TargetBranch = mr.TargetBranch,
            State = mr.State.ToString(),
            WebUrl = mr.WebUrl
        };
}
