using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// Items panel that flows the items into lines of ItemsPerLine equal cells; an item that takes
/// no room, such as a hidden tile, takes no cell.
/// </summary>
public class FlowGridTemplate : ITemplate<Panel?>
{
    public int ItemsPerLine { get; set; } = 1;

    public Panel? Build() => new FlowGrid { ItemsPerLine = ItemsPerLine };

    object global::Avalonia.Styling.ITemplate.Build() => Build()!;

    private class FlowGrid : Panel
    {
        public int ItemsPerLine { get; init; }

        private double CellWidth(Size size) => double.IsInfinity(size.Width) ? double.PositiveInfinity : size.Width / Math.Max(1, ItemsPerLine);

        /// <summary>
        /// The shown items, each with its line and its place in the line.
        /// </summary>
        private IEnumerable<(Control Child, int Line, int Column)> Cells()
        {
            var index = 0;
            foreach (var child in Children)
            {
                if (child.DesiredSize.Width <= 0 && child.DesiredSize.Height <= 0)
                    continue;
                yield return (child, index / Math.Max(1, ItemsPerLine), index % Math.Max(1, ItemsPerLine));
                index++;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var cell = new Size(CellWidth(availableSize), double.PositiveInfinity);
            foreach (var child in Children)
                child.Measure(cell);
            var lines = Cells().GroupBy(x => x.Line).Select(x => x.ToArray()).ToArray();
            var width = lines.Select(x => x.Sum(c => c.Child.DesiredSize.Width)).DefaultIfEmpty(0).Max();
            var height = lines.Sum(x => x.Max(c => c.Child.DesiredSize.Height));
            return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var width = CellWidth(finalSize);
            var top = 0.0;
            foreach (var line in Cells().GroupBy(x => x.Line))
            {
                var height = line.Max(x => x.Child.DesiredSize.Height);
                foreach (var (child, _, column) in line)
                    child.Arrange(new Rect(column * width, top, width, height));
                top += height;
            }
            foreach (var child in Children.Where(x => x.DesiredSize.Width <= 0 && x.DesiredSize.Height <= 0))
                child.Arrange(default);
            return finalSize;
        }
    }
}
