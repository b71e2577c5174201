/*
 * Digital forms license right on DigitalForm, granted by default.
 */
namespace ObmeLor.Core;

[Caption("Change Digital Form Completion")]
public class CanChangeDigitalFormCompletion :
    EnabledSecurityDescriptor<DigitalFormsLicense, DigitalForm>
{
}
