/*
 * Document store for job document set milestone files; thumbnails come from EntityDocumentStore.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRSStores;

public class JobDocumentSetSetMileStoneFileStore: EntityDocumentStore<JobDocumentSetMileStoneFile, JobDocumentSetMileStone, JobDocumentSetMileStoneLink>
{
    
}
