/*
 * Declares an empty class visible only inside this assembly.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    internal class AssignmentTemplate
    {
        
    }
}
