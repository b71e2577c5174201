/*
 * Role store that uses the base store behaviour without overrides.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;
    using ObmeLor.Database;
    using ObmeLor.Logging;


    public class RoleStore : BaseStore<Role>
    {
    }
}
