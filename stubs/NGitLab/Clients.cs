// Stand-in for the NGitLab package's client interfaces (package not served here): the calls the
// program makes on a GitLab server's repositories, branches and merge requests.
using NGitLab.Models;

namespace NGitLab;

public interface IGitLabClient
{
    IRepositoryClient GetRepository(ProjectId projectId);

    IMergeRequestClient GetMergeRequest(ProjectId projectId);
}

public interface IRepositoryClient
{
    IBranchClient Branches { get; }

    CompareResults Compare(CompareQuery query);
}

public interface IBranchClient
{
    Branch Create(BranchCreate branch);
}

public interface IMergeRequestClient
{
    MergeRequest Create(MergeRequestCreate mergeRequest);

    MergeRequest Accept(long mergeRequestIid, MergeRequestMerge message);
}
