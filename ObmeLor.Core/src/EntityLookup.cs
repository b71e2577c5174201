using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public abstract class EntityLookup<TLookup> : BaseObjectLookup<TLookup>
        where TLookup : Entity, new()
    {
        // Add the ID as a default column;  this will be re-hidden later on unless it's in the list of lookup columns.
        public override Columns<TLookup> DefineColumns()
        {
            return new Columns<TLookup>(ColumnTypeFlags.IncludeID);   
        }

        public override Columns<TLookup> RequiredColumns()
        {
            return Columns.None<TLookup>();
        }

    }
}
