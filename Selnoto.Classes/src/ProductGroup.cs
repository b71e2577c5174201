/*
 * Defines the product group entity: a code, a description, an optional link to a parent group and
 * a tracked problem record, so groups can form a hierarchy. Every property setter follows one
 * order: it returns early on an unchanged value, reads the old value through the getter, stores
 * the new one with SetValue, then raises OnPropertyChanged with both values. The nested lookup
 * builds a tree of all groups by ID and parent ID to filter the parent picker.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Clients;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Product))]
    public class ProductGroup : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IExportable, IImportable, IMergeable, IProblems<ManagedProblem>
    {
        private string? _Code;
        private string? _Description;
        private ProductGroupLink? _Parent;
        private ManagedProblem? _Problem;

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string? Code
        {
            get => GetValue<string?>(ref _Code);
            set
            {
                // Ordinal comparison, so "abc" and "ABC" count as different; two nulls are equal
                // and raise no notification.
                if (string.Equals(_Code, value, StringComparison.Ordinal)) return;
                // Read before SetValue so the notification carries the prior value rather than the
                // new one.
                var oldValue = Code;
                SetValue(ref _Code, value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }
        
        [EditorSequence(2)]
        [TextBoxEditor]
        public string? Description
        {
            get => GetValue<string?>(ref _Description);
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal)) return;
                var oldValue = Description;
                SetValue(ref _Description, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }
        
        [LookupDefinition(typeof(ProductGroupLookup))]
        [EditorSequence(3)]
        public ProductGroupLink? Parent
        {
            get => GetValue<ProductGroupLink?>(ref _Parent);
            set
            {
                if (Equals(_Parent, value)) return;
                var oldValue = Parent;
                SetValue(ref _Parent, value);
                OnPropertyChanged("Parent", oldValue, Parent);
            }
        }

        [EditorSequence("Issues",1)]
        public ManagedProblem Problem
        {
            get => GetValue<ManagedProblem?>(ref _Problem);
            set
            {
                if (Equals(_Problem, value)) return;
                var oldValue = Problem;
                SetValue(ref _Problem, value);
                OnPropertyChanged("Problem", oldValue, Problem);
            }
        }

        /// <summary>
        /// Null parts print as empty, e.g. Code "A1" with no description gives "A1: ".
        /// </summary>
        public override string ToString()
        {
            return $"{Code}: {Description}";
        }

        private class ProductGroupLookup : LookupDefinitionGenerator<ProductGroup, ProductGroup>
        {
            public override Filter<ProductGroup> DefineFilter(ProductGroup[]? items)
            {
                // With no items, or only unsaved ones whose ID is Guid.Empty, the lookup falls
                // back to the unrestricted default filter.
                if (items == null || !items.Any() || items.All(x => x.ID == Guid.Empty))
                    return LookupFactory.DefineFilter<ProductGroup>();
                    
                // Fetches every group but only its ID and parent ID, enough to build the
                // hierarchy.
                var allitems = Client.Query(null, Columns.None<ProductGroup>().Add(x => x.ID).Add(x => x.Parent.ID));
                var tree = new CoreTreeNodes<Guid>(Guid.Empty);
                tree.Load<ProductGroup>(allitems, x => x.ID, x => x.Parent.ID);
                // Gathers the children the tree reports for each edited group; an ID may appear
                // more than once when items share descendants.
                var children = items
                    .SelectMany(x => tree.GetChildren(x.ID))
                    .ToArray()
                    .Select(x => x.ID)
                    .ToArray();
                
                // Candidates whose ID is in that list are dropped from the parent choices.
                return Filter<ProductGroup>.Where(x => x.ID).NotInList(children);
            }

            public override Columns<ProductGroup> DefineFilterColumns()
                => Columns.None<ProductGroup>().Add(x => x.ID).Add(x => x.Parent.ID).Add(x => x.Code);

            public override Columns<ProductGroup> DefineColumns()
                => base.DefineColumns().Add(x => x.Code).Add(x => x.Description);

            /// <summary>
            /// Uses the same "Code: Description" shape as ProductGroup.ToString.
            /// </summary>
            public override string FormatDisplay(CoreRow row)
                => $"{row.Get<ProductGroup, string>(x => x.Code)}: {row.Get<ProductGroup, string>(x => x.Description)}";
        }
    }
}
