/*
 * Document store for meeting items; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class MeetingItemDocumentStore: EntityDocumentStore<MeetingItemDocument, MeetingItem, MeetingItemLink>
{
}
