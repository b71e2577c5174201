/*
 * Holds one editable dashboard query as plain strings so the generic editor form can edit it. The
 * query's filter, columns and sort order are serialized to text on construction and deserialized
 * against the chosen entity type in ToQuery. Type is picked from a combo filled by the nested
 * lookup generator. Changing Type clears the three serialized fields and may rename the item.
 */
using ObmeLor.Core;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Wpf.Dashboard.Editor
{
    class DynamicDashboardDataQueryEditItem: BaseObject
    {
        /// <summary>
        /// Offers every Entity subclass that implements IRemotable, ordered by name. Each type is
        /// stored as the value, with its name as the caption.
        /// </summary>
        private class TypeLookupGenerator: LookupGenerator<DynamicDashboardDataQueryEditItem>
        {
            public TypeLookupGenerator(DynamicDashboardDataQueryEditItem[] items) : base(items)
            {
            }

            protected override void DoGenerateLookups()
            {
                foreach (var type in CoreUtils.Entities.Where(x => x.IsSubclassOf(typeof(Entity)) && CoreUtils.HasInterface<IRemotable>(x))
                    .OrderBy(x => x.Name) )
                {
                    AddValue(type, type.Name);
                }
            }
        }

        private Type? _type;
        [ComboLookupEditor(typeof(TypeLookupGenerator))]
        [EditorSequence(1)]
        public Type? Type { get => _type; set { var before = _type; _type = value; OnPropertyChanged(nameof(Type), before, value); } }
        [EditorSequence(2)]
        public string Name { get; set; } = "";
        [FilterEditor()]
        [EditorSequence(3)]
        public string Filter { get; set; } = "";
        [ColumnsEditor()]
        [EditorSequence(4)]
        public string Columns { get; set; } = "";
        [SortOrderEditor()]
        [EditorSequence(5)]
        public string SortOrder { get; set; } = "";

        public DynamicDashboardDataQueryEditItem()
        {
            
        }
        public DynamicDashboardDataQueryEditItem(IDynamicDashboardDataQuery query)
        {
            Name = query.Key;
            Type = query.Type;
            Filter = Serialization.Serialize(query.Filter, false);
            Columns = Serialization.Serialize(query.Columns, false);
            SortOrder = Serialization.Serialize(query.SortOrder, false);
        }

        /// <summary>
        /// The filter, columns and sort text belong to the previous type, so they are cleared on
        /// any type change. Name follows the type only while it is blank or still equals the old
        /// type's name. For example, switching from type A to B renames an item called A to B, but
        /// leaves a custom name unchanged.
        /// </summary>
        protected override void DoPropertyChanged(string name, object? before, object? after)
        {
            base.DoPropertyChanged(name, before, after);
            if (name == nameof(Type))
            {
                Filter = "";
                Columns = "";
                SortOrder = "";
                if (Type != null)
                {
                    if (CoreUtils.IsNullOrWhiteSpace(Name) || Name == (before as Type)?.Name)
                    {
                        Name = Type.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a DynamicDashboardDataQuery closed over Type and deserializes each string against
        /// the matching generic Filter, Columns or SortOrder type. When deserialization gives no
        /// IColumns, columns fall back to Columns.None for that type. Returns null when no Type is
        /// set.
        /// </summary>
        public IDynamicDashboardDataQuery? ToQuery()
        {
            if (Type != null)
            {
                var result = Activator.CreateInstance(typeof(DynamicDashboardDataQuery<>).MakeGenericType(Type)) as IDynamicDashboardDataQuery;
                result!.Key = Name;
                result.Filter =  Serialization.Deserialize(typeof(Filter<>).MakeGenericType(Type), Filter, false) as IFilter;
                result.Columns = Serialization.Deserialize(typeof(Columns<>).MakeGenericType(Type), Columns, false) as IColumns ?? ObmeLor.Core.Columns.None(Type);
                result.SortOrder = Serialization.Deserialize(typeof(SortOrder<>).MakeGenericType(Type), SortOrder, false) as ISortOrder;
                return result;
            }
            return null;
        }
    }
}
