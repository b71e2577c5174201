/*
 * An image column that shows a full check icon when the row's boolean property is true and a
 * half-faded one otherwise. The header cell shows the given header image, and no click action is
 * set.
 */
using System.Linq.Expressions;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using PRS.Shared;

namespace PrivaTor;

public class DynamicCheckColumn<T> : DynamicImageColumn
{
    private readonly ImageSource Header;

    private readonly Expression<Func<T, bool>> Property;

    private readonly ImageSource Disabled = PRS.Shared.Lucide.check_circle.Fade(.5f);
    private readonly ImageSource Enabled = PRS.Shared.Lucide.check_circle;

    public DynamicCheckColumn(ImageSource header, Expression<Func<T, bool>> property)
        : base(r => null)
    {
        Header = header;
        Property = property;
        Image = GetImage;
        Action = null;
    }

    private ImageSource GetImage(CoreRow row)
    {
        // A null row is the header cell.
        if (row is null)
            return Header;
        if (!row.Get(Property).Equals(true))
            return Disabled;
        return Enabled;
    }
}
