/*
 * Base lookup for form instances of any parent type, with a null filter and ascending order by
 * Number, which compares as text.
 */
namespace ObmeLor.Core;

public abstract class DigitalFormInstanceLookups<TEntity, TLink, TForm> : EntityLookup<TForm>
    where TEntity : Entity
    where TLink : BaseObject, IEntityLink<TEntity>, new()
    where TForm : BaseEntityForm<TEntity, TLink, TForm>, new()
{
    public override Filter<TForm> DefineFilter()
    {
        return null;
    }
    
    public override SortOrder<TForm> DefineSortOrder()
    {
        return new SortOrder<TForm>(x => x.Number, SortDirection.Ascending);
    }
}
