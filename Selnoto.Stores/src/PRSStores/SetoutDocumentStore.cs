/*
 * Document store for setouts; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class SetoutDocumentStore: EntityDocumentStore<SetoutDocument, Setout, SetoutLink>
{
    
}
