/*
 * Document record attached through a DigitalFormLink, under the digital forms license.
 */
namespace ObmeLor.Core;

public class DigitalFormDocument : EntityDocument<DigitalFormLink>, ILicense<DigitalFormsLicense>
{
}
