/*
 * Exposes one product group's code, its description and the ID of its parent group as read-only
 * properties, each filled from the entity column that ConfigureColumns maps to its name.
 */
using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public partial class ProductGroupShell : Shell<ProductGroupModel, ProductGroup>
    {
        public Guid ParentID => Get<Guid>();
        public string Code => Get<string>();
        public string Description => Get<string>();
        protected override void ConfigureColumns(ShellColumns<ProductGroupModel, ProductGroup> columns)
        {
            columns
                .Map(nameof(ParentID), x => x.Parent.ID)
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Description), x => x.Description);
        }

    }

}
