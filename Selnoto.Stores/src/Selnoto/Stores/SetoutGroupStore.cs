/*
 * Setout group store that adds nothing to the base store.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;
    using ObmeLor.Database;


    public class SetoutGroupStore : BaseStore<SetoutGroup>
    {
    }
}
