using System;
using System.Windows;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public partial class DynamicGridTreeUIComponent<T, TKey>
    {
        public partial class TemplateColumnSelector
        {
            /// <summary>
            /// Keeps the owning tree component and the function that builds each row's cell
            /// element.
            /// </summary>
            public TemplateColumnSelector(DynamicGridTreeUIComponent<T, TKey> parent, Func<CoreRow, FrameworkElement> dataTemplate)
            {
                Parent = parent;
                DataTemplate = dataTemplate;
            }
        }

        private partial class Summary
        {
            /// <summary>
            /// Ties a summary definition to its column, the cell control showing it, and its data.
            /// </summary>
            public Summary(DynamicColumnBase column, IDynamicGridSummary summaryDefinition, SummaryCellControl control, object data)
            {
                Column = column;
                SummaryDefinition = summaryDefinition;
                Control = control;
                Data = data;
            }
        }
    }
}
