/*
 * Declares the 'AI Data Entry' DisabledSecurityDescriptor under CoreLicense, with no entity type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("AI Data Entry")]
    public class AiDataEntry : DisabledSecurityDescriptor<CoreLicense>
    {
        public AiDataEntry() : base()
        {
        }
    }
}
