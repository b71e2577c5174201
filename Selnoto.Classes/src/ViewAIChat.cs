/*
 * Declares the 'View AI Chat' DisabledSecurityDescriptor under CoreLicense, with no entity type.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View AI Chat")]
    public class ViewAIChat : DisabledSecurityDescriptor<CoreLicense>
    {
        public ViewAIChat()
        {
        }
    }
}
