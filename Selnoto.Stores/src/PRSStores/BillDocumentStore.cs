/*
 * Document store for bills; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class BillDocumentStore: EntityDocumentStore<BillDocument, Bill, BillLink>
{
}
