/*
 * Declares two EnabledSecurityDescriptor types under DigitalFormsLicense over DigitalForm, one for
 * the digital forms dock and one for the problems dock; neither adds members beyond a constructor.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Digital Forms Dock")]
    public class CanViewDigitalFormsDock : EnabledSecurityDescriptor<DigitalFormsLicense, DigitalForm>
    {
        public CanViewDigitalFormsDock()
            :base()
        {

        }
    }

    [Caption("View Problems Dock")]
    public class CanViewProblemsDock : EnabledSecurityDescriptor<DigitalFormsLicense, DigitalForm>
    {
        public CanViewProblemsDock() : base()
        {
        }
    }
}
