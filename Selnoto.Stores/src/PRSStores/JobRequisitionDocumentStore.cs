/*
 * Document store for job requisitions; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class JobRequisitionDocumentStore: EntityDocumentStore<JobRequisitionDocument, JobRequisition, JobRequisitionLink>
{
    
}
