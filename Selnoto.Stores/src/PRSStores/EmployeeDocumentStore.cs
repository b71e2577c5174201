/*
 * Document store for employees; thumbnails come from the shared EntityDocumentStore logic.
 */
using Selnoto.Classes;

namespace PRSStores;

public class EmployeeDocumentStore: EntityDocumentStore<EmployeeDocument, Employee, EmployeeLink>
{
}
