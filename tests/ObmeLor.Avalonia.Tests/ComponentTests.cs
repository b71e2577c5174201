using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Components.ModuleGrid;
using ObmeLor.Avalonia.Converters;
using MatchType = ObmeLor.Avalonia.Converters.MatchType;
using Xunit;

namespace ObmeLor.Avalonia.Tests;

public class ComponentTests
{
    [AvaloniaFact]
    public void ModuleGridShowsTheVisibleModulesByTitleAndRunsTheirActions()
    {
        var tapped = new List<string>();
        // The last argument false hides Update App.
        var modules = new AvaloniaModuleCollection();
        modules.Add("Scanner", "", null, () => tapped.Add("Scanner"));
        modules.Add("Update App", "", null, () => tapped.Add("Update App"), false);
        modules.Add("Forms", "", null, () => tapped.Add("Forms"));
        var grid = new AvaloniaModuleGrid { Modules = modules };
        // The window must be shown and its jobs run before the grid is laid out and its tiles
        // exist.
        new Window { Content = grid, Width = 400 }.Show();
        Dispatcher.UIThread.RunJobs();

        var tiles = grid.GetVisualDescendants().OfType<Button>().Where(x => x.IsVisible).ToList();
        Assert.Equal(new[] { "Scanner", "Forms" },
            tiles.Select(x => x.GetVisualDescendants().OfType<TextBlock>().Single().Text));
        // The hidden module takes no cell: Forms sits in the cell beside Scanner.
        var first = tiles[0].TranslatePoint(default, grid)!.Value;
        var second = tiles[1].TranslatePoint(default, grid)!.Value;
        Assert.Equal(first.Y, second.Y);
        // The range allows for the tile width without fixing it, but rules out Forms sitting two
        // cells along.
        Assert.InRange(second.X - first.X, 50, 150);
        // Running the second visible tile's command runs only Forms' action.
        tiles[1].Command!.Execute(null);
        Assert.Equal(new[] { "Forms" }, tapped);
    }

    [AvaloniaFact]
    public void SelectorButtonsShowTheirValueOrPrompt()
    {
        var time = new TimeSelectorButton { Time = new TimeSpan(14, 30, 0), Prefix = "At" };
        var date = new DateSelectorButton { Prompt = "From Date" };
        new Window { Content = new StackPanel { Children = { time, date } } }.Show();
        Dispatcher.UIThread.RunJobs();
        // 14:30 shows in 12-hour form after the prefix.
        Assert.Equal("At 02:30 PM", time.GetVisualDescendants().OfType<TextBlock>().Single().Text);
        Assert.Equal("From Date", date.GetVisualDescendants().OfType<TextBlock>().Single().Text);
        // With no date the prompt shows; once Date is set and layout runs, the date replaces it.
        date.Date = new DateTime(2026, 3, 4);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("04 Mar 2026", date.GetVisualDescendants().OfType<TextBlock>().Single().Text);
    }

    [AvaloniaFact]
    public void IntegerBoxKeepsTheSignTypedBeforeItsGroupedText()
    {
        var box = new IntegerBox { Value = 1000 };
        new Window { Content = box }.Show();
        Dispatcher.UIThread.RunJobs();
        // The minus is typed in front of the grouped text (such as "1,000"); parsing must keep it,
        // giving -1000.
        box.Text = "-" + box.Text;
        Assert.Equal(-1000, box.Value);
    }

    [AvaloniaFact]
    public void MonthViewShowsItemsWhoseDatesCarryATimeOfDay()
    {
        // Start and end carry 9:00 and 17:00, so the view must place the item by date, not by
        // exact midnight.
        var item = new DateRangeItem(new DateTime(2026, 3, 10, 9, 0, 0), new DateTime(2026, 3, 11, 17, 0, 0));
        var month = new MonthView
        {
            CurrentDate = new DateTime(2026, 3, 1),
            StartDateMapping = new Binding(nameof(DateRangeItem.Start)),
            EndDateMapping = new Binding(nameof(DateRangeItem.End)),
            ItemsSource = new[] { item }
        };
        new Window { Content = month, Width = 700, Height = 600 }.Show();
        Dispatcher.UIThread.RunJobs();
        // The item shows as the content of one of the view's content controls.
        Assert.Contains(month.GetVisualDescendants().OfType<ContentControl>(), x => x.Content == item);
    }

    public record DateRangeItem(DateTime Start, DateTime End);

    [Fact]
    public void MatchersAndCalculatorsCombineTheBoundValues()
    {
        var all = new BooleanMatcher { Type = MatchType.All };
        var none = new BooleanMatcher { Type = MatchType.Any, Comparison = MatchComparison.NotEqualTo };
        // All is true only when every value is true: one false makes it false.
        Assert.Equal(true, all.Convert([true, true], typeof(bool), null!, null!));
        Assert.Equal(false, all.Convert([true, false], typeof(bool), null!, null!));
        Assert.Equal(true, none.Convert([true, false], typeof(bool), null!, null!));
        var join = new StringCalculator { Type = StringCalculatorType.Append, Separator = ", " };
        Assert.Equal("a, b, c", join.Convert(["a", "b", "c"], typeof(string), null!, null!));
    }
}
