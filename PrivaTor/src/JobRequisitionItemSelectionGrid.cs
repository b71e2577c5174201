/*
 * Defines a WPF grid base for choosing how much of each job requisition item to issue. Each row
 * shows a read-only total cell and an editor with None, minus, a number box, plus and All. Summary
 * cells under those two columns are bound to TotalQuantity and TotalIssued. Recalculate sums these
 * totals from Items when the grid reloads and when an item raises PropertyEdited. It does nothing
 * while observing is switched off. GetQuantities hands back the issued amount per requisition
 * item, and a purchase order subclass of the item type is declared at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Syncfusion.Data;
using Syncfusion.Windows.Shared;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Abstract, so a subclass must supply the item type and its data. T needs a public
    /// parameterless constructor and must derive from JobRequisitionItemSelectionItem.
    /// </summary>
    public abstract class JobRequisitionItemSelectionGrid<T> : DynamicItemsListGrid<T>, INotifyPropertyChanged
        where T : JobRequisitionItemSelectionItem, new()
    {
        private double _totalQuantity;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so the bound summary box refreshes each time Recalculate runs.
        /// </summary>
        public double TotalQuantity
        {
            get => _totalQuantity;
            set
            {
                _totalQuantity = value;
                OnPropertyChanged();
            }
        }

        private double _totalIssued;

        public double TotalIssued
        {
            get => _totalIssued;
            set
            {
                _totalIssued = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true. While false, Recalculate returns at once and both totals keep their last
        /// values.
        /// </summary>
        private bool _observing = true;

        /// <summary>
        /// Acts only when the flag actually changes. Switching back on runs one Recalculate so
        /// totals catch up: SetObserving(false), set Issued on twenty items, SetObserving(true)
        /// gives a single recompute instead of twenty.
        /// </summary>
        public void SetObserving(bool observing)
        {
            if (_observing != observing)
            {
                _observing = observing;
                if (_observing)
                {
                    Recalculate();
                }
            }
        }

        protected JobRequisitionItemSelectionGrid() : base()
        {
        }

        /// <summary>
        /// Adds two template action columns after the base setup. The Total column's summary shows
        /// TotalQuantity and the Quantity column's summary shows TotalIssued.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            ActionColumns.Add(new DynamicTemplateColumn(TotalColumn_Template)
            {
                HeaderText = "Total",
                Width = 60,
                GetSummary = () => new DynamicGridTemplateSummary(TotalQuantity_Template)
            });

            ActionColumns.Add(new DynamicTemplateColumn(QuantityColumn_Template)
            {
                HeaderText = "Quantity",
                Width = 230,
                GetSummary = () => new DynamicGridTemplateSummary(TotalIssued_Template)
            });

        }

        /// <summary>
        /// Clears the options after the base has set them, so none of the base grid's options stay
        /// on.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
        }

        /// <summary>
        /// Builds the read-only summary box under the Total column, bound to this grid's
        /// TotalQuantity.
        /// </summary>
        private FrameworkElement TotalQuantity_Template()
        {
            var numTotal = new DoubleTextBox()
            {
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.WhiteSmoke),
                IsReadOnly = true,
                Margin = new Thickness(0, 5, 0, 5)
            };
            numTotal.Bind(DoubleTextBox.ValueProperty, this, x => x.TotalQuantity);
            return numTotal;
        }

        /// <summary>
        /// The 90 and 85 side margins line the box up under the per-row number box. The 230-wide
        /// column holds a 5 margin plus 50 and 30 columns, giving 85, then the box's own 5, giving
        /// 90 on the left. On the right, 5 + 50 + 30 gives 85, which leaves 55 wide, as in each
        /// row.
        /// </summary>
        private FrameworkElement TotalIssued_Template()
        {
            var numTotal = new DoubleTextBox()
            {
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.LightGreen),
                IsReadOnly = true,
                Margin = new Thickness(90, 5, 85, 5)
            };
            numTotal.Bind(DoubleTextBox.ValueProperty, this, x => x.TotalIssued);
            return numTotal;
        }

        /// <summary>
        /// Supplies the nested UIComponent, which applies this grid's row heights and cell styles.
        /// </summary>
        protected override IDynamicGridUIComponent<T> CreateUIComponent()
        {
            return new UIComponent(this);
        }

        /// <summary>
        /// A summary aggregate that does not add up the items it is given. It copies one of the
        /// grid's stored totals into Sum.
        /// </summary>
        private class TotalAggregate : ISummaryAggregate
        {
            public double Sum { get; private set; }
            public TotalColumn Type { get; set; }

            private JobRequisitionItemSelectionGrid<T> Grid;

            public TotalAggregate(TotalColumn type, JobRequisitionItemSelectionGrid<T> grid)
            {
                Type = type;
                Grid = grid;
            }
            public Action<System.Collections.IEnumerable, string, PropertyDescriptor> CalculateAggregateFunc()
            {
                return new Action<System.Collections.IEnumerable, string, PropertyDescriptor>(AggregateFunc);
            }

            private void AggregateFunc(System.Collections.IEnumerable items, string property, PropertyDescriptor args)
            {
                // Only checks that the items are DataRowViews. If they are not, Sum keeps its
                // previous value and an error is logged.
                if (items is IEnumerable<System.Data.DataRowView>)
                {
                    switch (Type)
                    {
                        case TotalColumn.Quantity:
                            Sum = Grid.TotalQuantity;
                            break;
                        // Any value other than Quantity falls through to the Issued total.
                        default:
                        case TotalColumn.Issued:
                            Sum = Grid.TotalIssued;
                            break;
                    }
                }
                else
                {
                    Logger.Send(LogType.Error, "", $"Attempting to calculate aggregate on invalid data type '{items.GetType()}'.");
                }
            }

            public enum TotalColumn
            {
                Quantity,
                Issued
            }
        }

        private void Item_PropertyChanged(object o, PropertyChangedEventArgs e)
        {
            Recalculate();
        }

        protected class UIComponent : DynamicGridGridUIComponent<T>
        {

            /// <summary>
            /// Rows and headers are both 40 high, which fits the buttons and the number box in the
            /// quantity editor.
            /// </summary>
            public UIComponent(JobRequisitionItemSelectionGrid<T> grid) : base()
            {
                Parent = grid;
                GridLines = DynamicGridLines.Both;
                RowHeight = 40;
                HeaderRowHeight = 40;
            }

            protected override Brush GetCellSelectionBackgroundBrush()
            {
                return null;
            }

            protected override Brush GetCellSelectionForegroundBrush()
            {
                return null;
            }

            /// <summary>
            /// Returns the base background unchanged.
            /// </summary>
            protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                Brush brush = base.GetCellBackground(row, column);
                return brush;
            }

            /// <summary>
            /// Adds a silver background, bold text, and zero border and margin on top of the base
            /// header style.
            /// </summary>
            protected override Style GetHeaderCellStyle(DynamicColumnBase column)
            {
                Style s = base.GetHeaderCellStyle(column);
                s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Silver)));
                s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
                s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
                return s;
            }

            protected override Style GetSummaryRowStyle()
            {
                Style s = base.GetSummaryRowStyle();
                s.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Colors.Silver)));
                // A border of 1 on the left, top and bottom leaves the right edge of the summary
                // row open.
                s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1, 1, 0, 1)));
                s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 0)));
                s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.WhiteSmoke)));
                return s;
            }

            /// <summary>
            /// Stretching the content and zeroing the padding lets the summary templates fill the
            /// cell. The margin arithmetic in TotalIssued_Template depends on this.
            /// </summary>
            protected override Style GetSummaryCellStyle(DynamicColumnBase column)
            {
                Style s = base.GetSummaryCellStyle(column);
                s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)));
                s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
                s.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
                s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
                return s;
            }

        }

        /// <summary>
        /// Per-row read-only cell bound to the item's Quantity. It greys out when the item is not
        /// Editable.
        /// </summary>
        private FrameworkElement TotalColumn_Template(CoreRow row)
        {
            var item = LoadItem(row);
            var numTotal = new DoubleTextBox()
            {
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.WhiteSmoke),
                IsReadOnly = true,
                Margin = new Thickness(0, 5, 0, 5),
            };
            numTotal.Bind(DoubleTextBox.ValueProperty, item, x => x.Quantity);
            numTotal.Bind(IsEnabledProperty, item, x => x.Editable);
            return numTotal;
        }

        /// <summary>
        /// Five columns, 50, 30, 60, 30 and 50 wide, hold None, minus, the number box, plus and
        /// All. Each control's enabled state is bound to a flag on the item.
        /// </summary>
        private FrameworkElement QuantityColumn_Template(CoreRow row)
        {
            var item = LoadItem(row);
            var grid = new Grid()
            {
                Margin = new Thickness(5)
            };
            grid.AddColumn(50);
            grid.AddColumn(30);
            grid.AddColumn(60);
            grid.AddColumn(30);
            grid.AddColumn(50);

            Button bnNone = new Button
            {
                Content = "None"
            };
            bnNone.Bind(IsEnabledProperty, item, x => x.Editable);
            bnNone.Margin = new Thickness(0);
            bnNone.Click += (o, e) => None_Click(item);
            grid.AddChild(bnNone, 0, 0, 1, 1);

            var bnMinus = new Button
            {
                Content = "-"
            };
            bnMinus.Bind(IsEnabledProperty, item, x => x.CanMinus);
            bnMinus.Margin = new Thickness(5, 0, 0, 0);
            bnMinus.Click += (o, e) => Minus_Click(item);
            grid.AddChild(bnMinus, 0, 1, 1, 1);

            var txtIssue = new DoubleTextBox()
            {
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(5, 0, 0, 0)
            };
            Style txtIssueStyle = new Style(typeof(DoubleTextBox));
            txtIssueStyle.AddSetter(BackgroundProperty, WPFUtils.ToBrush(Colors.LightYellow));
            var txtIssueStyleTrigger = txtIssueStyle.AddDataTrigger();
            // Turns the box salmon when Issued is above Quantity and positive. With Quantity 4,
            // Issued 5 is salmon; with Quantity 0, Issued 0 stays yellow.
            txtIssueStyleTrigger.Bind(item, x => x.Issued, issued => issued > item.Quantity && issued > 0).AddSetter(BackgroundProperty, WPFUtils.ToBrush(Colors.Salmon));
            txtIssue.Style = txtIssueStyle;
            txtIssue.Bind(DoubleTextBox.ValueProperty, item, x => x.Issued);
            // Limits typed values to the range 0 to MaxValue, where MaxValue is bound from the
            // item and can change.
            txtIssue.MinValue = 0;
            txtIssue.Bind(DoubleTextBox.MaxValueProperty, item, x => x.MaxValue);
            txtIssue.Bind(IsEnabledProperty, item, x => x.Editable);
            grid.AddChild(txtIssue, 0, 2, 1, 1);

            var bnPlus = new Button
            {
                Content = "+"
            };
            bnPlus.Bind(IsEnabledProperty, item, x => x.CanPlus);
            bnPlus.Margin = new Thickness(5, 0, 0, 0);
            bnPlus.Click += (o, e) => Plus_Click(item);
            grid.AddChild(bnPlus, 0, 3, 1, 1);

            var bnAll = new Button
            {
                Content = "All"
            };
            bnAll.Bind(IsEnabledProperty, item, x => x.Editable);
            bnAll.Margin = new Thickness(5, 0, 0, 0);
            bnAll.Click += (o, e) => All_Click(item);
            grid.AddChild(bnAll, 0, 4, 1, 1);
            return grid;
        }

        private void None_Click(T item)
        {
            item.Issued = 0;
        }

        private void Minus_Click(T item)
        {
            // Clamps at zero, so Issued 0.5 becomes 0 instead of -0.5.
            item.Issued = Math.Max(0, item.Issued - 1);
        }

        private void Plus_Click(T item)
        {
            // Caps at MaxValue, so Issued 9.5 with MaxValue 10 becomes 10.
            item.Issued = Math.Min(item.Issued + 1, item.MaxValue);
        }

        private void All_Click(T item)
        {
            // Negative quantities become 0 first, then the result is capped at MaxValue. Quantity
            // 8 with MaxValue 5 gives 5.
            item.Issued = Math.Min(Math.Max(0, item.Quantity), item.MaxValue);
        }

        /// <summary>
        /// Attaches a PropertyEdited handler to each current item so edits refresh the totals. It
        /// then recalculates from the current Items before the base reload runs.
        /// </summary>
        protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            foreach (var item in Items)
            {
                item.PropertyEdited += (o, e) => { Recalculate(); };
            }
            Recalculate();
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Keyed by each item's JRI.ID. Two items with the same ID make ToDictionary throw, and an
        /// empty Items gives an empty dictionary.
        /// </summary>
        public Dictionary<Guid, double> GetQuantities()
        {
            return Items.ToDictionary(x => x.JRI.ID, x => x.Issued);
        }

        /// <summary>
        /// Both totals come straight from Items. An empty list yields 0 for each, and both setters
        /// raise PropertyChanged.
        /// </summary>
        private void Recalculate()
        {
            if (!_observing)
                return;
            TotalQuantity = Items.Sum(x => x.Quantity);
            TotalIssued = Items.Sum(x => x.Issued);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters pass nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// PONumber and Style read through OrderItem on each access, so they throw if OrderItem or its
    /// linked objects are null.
    /// </summary>
    public class PurchaseOrderItemSelectionItem : JobRequisitionItemSelectionItem
    {
        public PurchaseOrderItem OrderItem { get; set; }
        public string PONumber => OrderItem.PurchaseOrder.PONumber;

        public string Style => OrderItem.Style.Code;
    }
}
