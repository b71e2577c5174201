/*
 * Chooses a WPF row style for a Syncfusion grid whose rows come from a CoreTable. Each selector
 * builds its default style on its first SelectStyle call and, when it has a section name, may also
 * load and compile a row-style script. For each item, the grid row is mapped back to a CoreRow.
 * That row and the default style go first through the GetStyle event and then through the script,
 * and each step can return different colours and font settings. Subclasses supply the style type,
 * and entity-based ones also supply the section name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Scripting;
using System.Windows.Automation.Peers;
using Syncfusion.UI.Xaml.Grid;
using System.Data;
using ColorHelper;

namespace ObmeLor.DynamicGrid
{
    public abstract class DynamicGridRowStyleSelector : StyleSelector, IBaseDynamicGridStyle
    {

        /// <summary>
        /// initialized, helper and defaultstyle belong to each selector, so every selector loads
        /// its own default style and script once.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// Stays null when there is no section, no client type, no matching script, or the script
        /// fails to compile; SelectStyle then skips the script step.
        /// </summary>
        private ScriptDocument? helper;
        private DynamicGridStyle defaultstyle;
        
        protected abstract string? SectionName {get;}
        
        protected abstract DynamicGridStyle CreateStyle();

        public CoreTable? Data {get; set; }
        /// <summary>
        /// These setters change this selector's default style.
        /// </summary>
        public double FontSize { get => defaultstyle.FontSize; set => defaultstyle.FontSize = value; }
        public FontStyle FontStyle { get => defaultstyle.FontStyle; set => defaultstyle.FontStyle = value; }
        public FontWeight FontWeight { get => defaultstyle.FontWeight; set => defaultstyle.FontWeight = value; }
        public Brush? Background { get => defaultstyle.Background; set => defaultstyle.Background = value; }
        public Brush? Foreground { get => defaultstyle.Foreground; set => defaultstyle.Foreground = value; }

        /// <summary>
        /// Finds the CoreRow by the grid row's position in its DataTable, so Data's rows must be in
        /// the same order as that table's rows.
        /// </summary>
        private CoreRow? GetRow(object item)
        {
            try
            {
                if (item is DataRowBase row && row.RowData is DataRowView view)
                {
                    // A row not found in its table gives -1, and an index past Data's end also
                    // throws; the catch turns both into null, and null Data gives null too.
                    var rownum = view.Row.Table.Rows.IndexOf(view.Row);
                    return Data?.Rows[rownum];
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private void Initialize()
        {
            if (initialized) return;

            defaultstyle = CreateStyle();
            
            if (SectionName is not null)
            {
                // Scripts are fetched only when a client type is set; the first script whose
                // Section matches and whose type is RowStyle is used.
                var script = ClientFactory.ClientType is null ? null : new Client<Script>().Load
                        (
                            Filter<Script>.Where(x => x.Section).IsEqualTo(SectionName)
                                               .And(x => x.ScriptType).IsEqualTo(ScriptType.RowStyle)
                        ).FirstOrDefault();
                if (script is not null)
                {
                    helper = new ScriptDocument(script.Code);  
                    if (!helper.Compile())
                    {
                        helper = null;
                    }
                }
            }

            initialized = true;
            
        }

        public event OnGetDynamicGridRowStyle? GetStyle;

        /// <summary>
        /// On any failure, the script's values are not applied and the style passed in is returned.
        /// </summary>
        private DynamicGridStyle ExecuteHelper(CoreRow row, DynamicGridStyle style)
        {
            var result = style;
            try
            {
                if (helper is null)
                {
                    throw new Exception("Helper is null");
                }

                // The script reads and writes these named values, so its variable names must match
                // these strings exactly.
                helper.SetValue("Row", row);
                helper.SetValue("Background", style.Background);
                helper.SetValue("Foreground", style.Foreground);

                helper.SetValue("Style", style.FontStyle);
                helper.SetValue("Weight", style.FontWeight);
                helper.SetValue("Size", style.FontSize);

                // Only when Module.Execute succeeds is a fresh style built from CreateStyle,
                // leaving the shared default style unchanged.
                if (helper.Execute("Module", "Execute", null, false))
                {
                    result = CreateStyle();

                    result.Background = (Brush)helper.GetValue("Background", null);
                    result.Foreground = (Brush)helper.GetValue("Foreground", null);

                    // These unboxing casts throw if the script leaves a value of another type,
                    // which sends control to the catch below.
                    var style1 = (FontStyle)helper.GetValue("Style", null);
                    var weight = (FontWeight)helper.GetValue("Weight", null);
                    var size = (double)helper.GetValue("Size", null);

                    result.FontStyle = style1;
                    result.FontWeight = weight;
                    result.FontSize = size;
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", "Unable to Invoke Row Style Helper: " + ex.Message);
            }

            return result;
        }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Runs on every call. It does work only the first time for this selector.
            Initialize();

            if (Data == null) return defaultstyle;

            if (item == null) return defaultstyle;

            var row = GetRow(item);
            if (row == null) return defaultstyle;

            // The event handler runs before the script, so the script receives the handler's style
            // as its starting values.
            var newstyle = (GetStyle is not null) ? GetStyle(row, defaultstyle) : defaultstyle;

            return helper is not null ? ExecuteHelper(row, newstyle) : newstyle;
        }

    }

    public abstract class DynamicGridRowStyleSelector<T> : DynamicGridRowStyleSelector
    {

        /// <summary>
        /// Ties the script lookup to the entity type, so every selector for the same entity finds
        /// the same script.
        /// </summary>
        protected override string SectionName => CoreUtils.EntityName(typeof(T));

    }

    public class DynamicGridRowStyleSelector<TEntity, TStyle> : DynamicGridRowStyleSelector<TEntity> where TStyle : DynamicGridStyle, new()
    {

        protected override DynamicGridStyle CreateStyle()
        {
            return new TStyle();
        }

    }

    public class SimpleDynamicGridRowStyleSelector<TStyle> : DynamicGridRowStyleSelector where TStyle : DynamicGridStyle, new()
    {

        /// <summary>
        /// A null section makes Initialize skip the script lookup, so rows get the default style or
        /// whatever the GetStyle handler returns.
        /// </summary>
        protected override string? SectionName => null;

        protected override DynamicGridStyle CreateStyle()
        {
            return new TStyle();
        }
        
    }

    /// <summary>
    /// Holds a grid column together with the default value passed with it.
    /// </summary>
    public class DynamicGridCellStyleParameters
    {
        
        public DynamicColumnBase Column { get; }
        public object DefaultValue { get; }
        
        public DynamicGridCellStyleParameters(DynamicColumnBase column, object defaultValue)
        {
            Column = column;
            DefaultValue = defaultValue;
        }
            
    }

    /// <summary>
    /// Security token whose caption names the action of setting default column selections.
    /// </summary>
    [Caption("Set Default Column Selections")]
    public class CanSetDefaultColumns : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanSetDefaultColumns() : base() { }
    }

}
