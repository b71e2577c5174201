/*
 * Digital forms license right on DigitalForm, denied by default.
 */
namespace ObmeLor.Core;

[Caption("Edit Completed Forms")]
public class CanEditCompletedForms : DisabledSecurityDescriptor<DigitalFormsLicense,DigitalForm>
{
}
