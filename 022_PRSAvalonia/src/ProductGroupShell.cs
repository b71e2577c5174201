using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ProductGroupShell : Shell<ProductGroupModel, ProductGroup>
    {
        /// <summary>
        /// ParentID is Guid.Empty for top-level groups if they are treated like the agenda tree.
        /// </summary>
        public Guid ParentID => Get<Guid>();
        public string Code => Get<string>();
        /// <summary>
        /// GLCode is mapped separately from Code, so the two can hold different values.
        /// </summary>
        public string GLCode => Get<string>();
        public string Name => Get<string>();
        public string Description => Get<string>();
        protected override void ConfigureColumns(ShellColumns<ProductGroupModel, ProductGroup> columns)
        {
            columns
                .Map(nameof(ParentID), x => x.Parent.ID)
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(GLCode), x => x.GLCode)
                .Map(nameof(Name), x => x.Name)
                .Map(nameof(Description), x => x.Description);
        }

    }

}
