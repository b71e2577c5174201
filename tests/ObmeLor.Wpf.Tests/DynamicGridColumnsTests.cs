using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Xunit;

namespace ObmeLor.Wpf.Tests;

public class DynamicGridColumnsTests
{
    [Fact]
    public void ExtractedColumnsChangedByOneCallerKeepTheirDefaultsForTheNext()
    {
        CoreUtils.RegisterClasses(typeof(EditModelChild).Assembly);
        var first = new DynamicGridColumns().ExtractColumns(typeof(EditModelChild));
        var name = first.First(x => x.ColumnName == nameof(EditModelChild.Name));
        var width = name.Width;
        name.Width = width + 100;

        var next = new DynamicGridColumns().ExtractColumns(typeof(EditModelChild)).First(x => x.ColumnName == nameof(EditModelChild.Name));

        Assert.Equal(width, next.Width);
    }
}
