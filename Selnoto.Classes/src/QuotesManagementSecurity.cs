/*
 * Declares two quote security descriptors. Both are empty subclasses of the enabled base with
 * QuotesManagementLicense and the Quote entity, told apart only by class name and Caption.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Modify Quote Statuses")]
    public class CanModifyQuoteStatuses: EnabledSecurityDescriptor<QuotesManagementLicense, Quote>
    {
        public CanModifyQuoteStatuses() : base()
        {
        }
    }

    [Caption("Can View Quote Diagrams")]
    public class CanViewQuoteDiagrams : EnabledSecurityDescriptor<QuotesManagementLicense, Quote>
    {
        public CanViewQuoteDiagrams() : base()
        {
            
        }
    }
}
