/*
 * Two values: DesktopOnly (0, the default) and DesktopAndMobile (1).
 */
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public enum CoreFilterDefinitionVisibility
{
    DesktopOnly,
    DesktopAndMobile
}
