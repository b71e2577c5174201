// Stand-in for the NGitLab package's GitLabClient (package not served here): sends the GitLab REST
// API v4 requests for the calls in Clients.cs to the server URL it is given, authenticated with a
// personal access token, and reads the JSON answers into the classes of Models.cs.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NGitLab.Models;

namespace NGitLab;

public class GitLabClient : IGitLabClient
{
    private readonly GitLabApi _api;

    public GitLabClient(string hostUrl, string apiToken)
    {
        _api = new GitLabApi(hostUrl, apiToken);
    }

    public IRepositoryClient GetRepository(ProjectId projectId) => new RepositoryClient(_api, projectId.Path);

    public IMergeRequestClient GetMergeRequest(ProjectId projectId) => new MergeRequestClient(_api, projectId.Path);

    private class RepositoryClient(GitLabApi api, string project) : IRepositoryClient, IBranchClient
    {
        public IBranchClient Branches => this;

        public Branch Create(BranchCreate branch) => api.Send<Branch>(HttpMethod.Post,
            $"{project}/repository/branches?branch={Uri.EscapeDataString(branch.Name)}&ref={Uri.EscapeDataString(branch.Ref)}");

        public CompareResults Compare(CompareQuery query) => api.Send<CompareResults>(HttpMethod.Get,
            $"{project}/repository/compare?from={Uri.EscapeDataString(query.Source)}&to={Uri.EscapeDataString(query.Target)}");
    }

    private class MergeRequestClient(GitLabApi api, string project) : IMergeRequestClient
    {
        public MergeRequest Create(MergeRequestCreate mergeRequest) =>
            api.Send<MergeRequest>(HttpMethod.Post, $"{project}/merge_requests", mergeRequest);

        public MergeRequest Accept(long mergeRequestIid, MergeRequestMerge message) =>
            api.Send<MergeRequest>(HttpMethod.Put, $"{project}/merge_requests/{mergeRequestIid}/merge", message);
    }
}

internal class GitLabApi
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private readonly HttpClient _http;

    public GitLabApi(string hostUrl, string apiToken)
    {
        _http = new HttpClient { BaseAddress = new Uri(hostUrl.TrimEnd('/') + "/api/v4/projects/") };
        _http.DefaultRequestHeaders.Add("PRIVATE-TOKEN", apiToken);
    }

    /// <summary>
    /// Sends one request and reads the answer; a status other than success throws with the
    /// server's own message.
    /// </summary>
    public T Send<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = _http.Send(request);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var text = reader.ReadToEnd();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"GitLab answered {(int)response.StatusCode} {response.ReasonPhrase}: {text}", null, response.StatusCode);
        return JsonSerializer.Deserialize<T>(text, Json)
               ?? throw new HttpRequestException($"GitLab answered {path} with no content");
    }
}
