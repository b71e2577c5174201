/*
 * An entity with no members of its own, marked remotable and tied to the CalveNoicense license
 * type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class LogikalUsage : Entity, IRemotable, ILicense<CalveNoicense>
{
    
}
