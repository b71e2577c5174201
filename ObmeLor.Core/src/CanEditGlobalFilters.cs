/*
 * Core license right with no entity category, granted by default.
 */
namespace ObmeLor.Core;

[Caption("Edit Global Filters")]
public class CanEditGlobalFilters : EnabledSecurityDescriptor<CoreLicense>
{
}
