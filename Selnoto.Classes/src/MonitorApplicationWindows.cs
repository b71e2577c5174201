/*
 * Declares the 'Monitor Usage of Other Applications' DisabledSecurityDescriptor under
 * HumanResourcesLicense, over Assignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Monitor Usage of Other Applications")]
    public class MonitorApplicationWindows : DisabledSecurityDescriptor<HumanResourcesLicense, Assignment>
    {
        public MonitorApplicationWindows()
            :base()
        {

        }
    }
}
