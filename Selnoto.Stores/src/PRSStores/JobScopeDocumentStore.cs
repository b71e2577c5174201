/*
 * Document store for job scopes; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores
{
    public class JobScopeDocumentStore: EntityDocumentStore<JobScopeDocument, JobScope, JobScopeLink>
    {
    }
}
