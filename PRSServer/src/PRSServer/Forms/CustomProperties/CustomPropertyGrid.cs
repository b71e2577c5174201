/*
 * Provides an editable grid of custom properties with add, edit, delete, record count and column
 * selection turned on. Class and Type are hidden, yet validation still requires them, along with
 * Name.
 */
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PRSServer.Forms.CustomProperties;
internal class CustomPropertyGrid : DynamicDataGrid<CustomProperty>
{
    public CustomPropertyGrid() : base()
    {
        HiddenColumns.Add(x => x.Class);
        HiddenColumns.Add(x => x.Type);
    }
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
        options.RecordCount = true;
        options.SelectColumns = true;
    }

    /// <summary>
    /// Each blank field adds at most one error, however many rows are blank.
    /// </summary>
    protected override void DoValidate(CustomProperty[] items, List<string> errors)
    {
        base.DoValidate(items, errors);
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Class)))
            errors.Add("[Class] must not be blank!");
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Name)))
            errors.Add("[Name] must not be blank!");
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Type)))
            errors.Add("[Type] must not be blank!");
    }
}
