/*
 * Document store for digital forms; thumbnails come from EntityDocumentStore logic.
 */
using ObmeLor.Core;

namespace PRSStores;

public class DigitalFormDocumentStore: EntityDocumentStore<DigitalFormDocument, DigitalForm, DigitalFormLink>
{
    
}
