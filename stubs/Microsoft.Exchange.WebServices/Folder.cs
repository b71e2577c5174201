// Stand-in for the Exchange Web Services managed API's folders, views and search results (the
// package is not served here and no Exchange server can be had): binding a folder or searching it
// fails as an unreachable server does; see ExchangeService.cs.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data;

public enum WellKnownFolderName
{
    Inbox,
    SentItems,
    Drafts
}

public class FolderId
{
}

public record FolderView(int PageSize);

public record ItemView(int PageSize, int Offset = 0);

public class FindFoldersResults : List<Folder>
{
}

public class FindItemsResults<T> : List<T>
{
}

public class Folder
{
    public FolderId Id { get; } = new();
    public string DisplayName { get; }
    public int TotalCount { get; }

    public static Task<Folder> Bind(ExchangeService service, WellKnownFolderName name) =>
        ServiceRequestException.Failed<Folder>();

    public Task<FindItemsResults<Item>> FindItems(ItemView view) =>
        ServiceRequestException.Failed<FindItemsResults<Item>>();
}
