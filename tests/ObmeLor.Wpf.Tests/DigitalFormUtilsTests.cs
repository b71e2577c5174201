using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using Xunit;

namespace ObmeLor.Wpf.Tests;

public class DigitalFormUtilsTests
{
    [Fact]
    public void LoadLayoutDropsEachHiddenColumnAndItsCells()
    {
        var spreadsheet = new Spreadsheet();
        var sheet = spreadsheet.NewSheet();
        var row = sheet.NewRow();
        var captions = new[] { "A", "B", "C", "D", "E" };
        for (int i = 0; i < captions.Length; i++)
            row.NewCell(i).SetValue(captions[i]);
        // Columns 1 and 3, holding B and D, are hidden.
        spreadsheet.Workbook.GetSheetAt(0).SetColumnHidden(1, true);
        spreadsheet.Workbook.GetSheetAt(0).SetColumnHidden(3, true);

        var layout = DigitalFormUtils.LoadLayout(spreadsheet);

        // The three visible columns are renumbered 1 to 3 with no gaps, and each label spans one
        // column.
        Assert.Equal(3, layout.ColumnWidths.Count);
        var labels = layout.Elements.OfType<DFLayoutLabel>().OrderBy(x => x.Column).ToArray();
        Assert.Equal(new[] { "A", "C", "E" }, labels.Select(x => x.Caption));
        Assert.Equal(new[] { 1, 2, 3 }, labels.Select(x => x.Column));
        Assert.All(labels, x => Assert.Equal(1, x.ColumnSpan));
    }
}
