/*
 * Declares an empty remotable entity type bound to `V6License` through `ILicense`.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class V6Usage : Entity, IRemotable, ILicense<V6License>
{
}
