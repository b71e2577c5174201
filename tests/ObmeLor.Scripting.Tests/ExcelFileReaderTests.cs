using NPOI.XSSF.UserModel;
using Xunit;

namespace ObmeLor.Scripting.Tests;

public class ExcelFileReaderTests
{
    [Fact]
    public void BooleanAndErrorFormulaResultsAreReadAsText()
    {
        var workbook = new XSSFWorkbook();
        var row = workbook.CreateSheet().CreateRow(0);
        row.CreateCell(0).SetCellFormula("1=1");
        row.CreateCell(1).SetCellFormula("1/0");
        // EvaluateAll stores each formula's cached result, and that cached result is what the
        // reader turns into text.
        workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        using var stream = new MemoryStream();
        // The stream stays open for reading and is then rewound.
        workbook.Write(stream, true);
        stream.Position = 0;

        Assert.Equal(["TRUE", "#DIV/0!"], new ExcelFileReader(stream).ReadLineValues());
    }
}
