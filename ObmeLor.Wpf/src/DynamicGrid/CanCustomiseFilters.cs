/*
 * Security descriptor captioned "Can Customise Filters", derived from
 * DisabledSecurityDescriptor<CoreLicense>.
 */
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    [Caption("Can Customise Filters")]
    public class CanCustomiseFilters: DisabledSecurityDescriptor<CoreLicense>
    {
    }
}
