/*
 * A user control that lists digital form instances, with a static helper that opens a popup for
 * picking a form. SeparateHistory is mirrored into _separateHistory, and the selected tab sets
 * ShowIncomplete. FilterShell combines those two values with the optional Search event to decide
 * whether each shell is shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Components;

public partial class FormsList : UserControl
{
    /// <summary>
    /// Defaults to true. Its class handler copies each new value into _separateHistory, which
    /// FilterShell reads.
    /// </summary>
    public static readonly StyledProperty<bool> SeparateHistoryProperty = AvaloniaProperty.Register<FormsList, bool>(nameof(SeparateHistory), true);

    public bool SeparateHistory
    {
        get => GetValue(SeparateHistoryProperty);
        set => SetValue(SeparateHistoryProperty, value);
    }
    
    /// <summary>
    /// Starts true to match the property default, so filtering behaves the same before any change
    /// fires.
    /// </summary>
    private bool _separateHistory = true;

    public static readonly StyledProperty<ICoreRepository> ModelProperty =
        AvaloniaProperty.Register<FormsList, ICoreRepository>(nameof(Model));

    public ICoreRepository Model
    {
        get => GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }
    
    public static readonly StyledProperty<System.Windows.Input.ICommand>
        FormClickedProperty =
            AvaloniaProperty.Register<FormsList, System.Windows.Input.ICommand>(
                nameof(FormClicked));

    public System.Windows.Input.ICommand FormClicked
    {
        get => GetValue(FormClickedProperty);
        set => SetValue(FormClickedProperty, value);
    }
    
    /// <summary>
    /// Binds two-way by default, so a tab switch inside the control flows back to a bound source.
    /// </summary>
    public static readonly StyledProperty<int> SelectedTabProperty = AvaloniaProperty.Register<FormsList, int>(nameof(SelectedTab), 0, false, BindingMode.TwoWay);
    
    public int SelectedTab
    {
        get => GetValue(SelectedTabProperty);
        set => SetValue(SelectedTabProperty, value);
    }

    /// <summary>
    /// Class handlers registered here run for every FormsList instance whenever these properties
    /// change.
    /// </summary>
    static FormsList()
    {
        SeparateHistoryProperty.Changed.AddClassHandler<FormsList>(SeparateHistory_Changed);
        SelectedTabProperty.Changed.AddClassHandler<FormsList>(SelectedTab_Changed);
    }
    
    private static void SelectedTab_Changed(FormsList? list, AvaloniaPropertyChangedEventArgs args)
    {
        list?.TabChanged();
    }

    private static void SeparateHistory_Changed(FormsList? list, AvaloniaPropertyChangedEventArgs args)
    {
        if (list != null)
            list._separateHistory = list.GetValue(SeparateHistoryProperty);
    }

    private bool ShowIncomplete { get; set; } = true;

    public event FormsListSearchEvent? Search;

    /// <summary>
    /// Executes the filter callback, if set
    /// </summary>
    /// <param name="shell">Shell being filtered</param>
    /// <returns>TRUE if the shell should be included in the list</returns>
    private bool FilterShell(IShell shell)
    {
        if (shell is not IDigitalFormInstanceShell formInstance) return false;
        // With history separated and tab 0 active, a shell whose Completed is DateTime.MinValue
        // passes and a completed one fails; other tabs invert this. With history not separated,
        // completion is ignored.
        var result = !_separateHistory || (ShowIncomplete == (formInstance.Completed == DateTime.MinValue));
        // The Search handler gets the final say. With several subscribers, only the last handler's
        // return value counts.
        return result && (Search == null || Search(this, new FormsListSearchEventArgs(formInstance)));
    }

    public FormsList()
    {
        InitializeComponent();
    }
    
    private void TabChanged()
    {
        // Does nothing until _tabList is set.
        if (_tabList == null) return;
        // Tab 0 shows incomplete forms; any other index shows completed ones.
        ShowIncomplete = SelectedTab == 0;
        // Clears the selection so a row picked under the previous tab is not carried over.
        Model?.SelectNone();
    }
    
    public static async Task<DigitalFormShell?> SelectForm<TForm, TParent, TLink>(DigitalFormModel formModel) where TForm : BaseEntityForm<TParent, TLink, TForm> where TParent : Entity, new() where TLink : EntityLink<TParent>, new()
    {
        var result = await SelectionViewModel.ExecutePopup<DigitalFormShell>(model =>
        {
            model.AddFilters(formModel.AvailableFilters.Select(x => x.Name).NotNull());
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<DigitalFormShell>
                {
                    Column = x => x.Code, Width = GridLength.Auto
                })
                .Add(new AvaloniaDataGridTextColumn<DigitalFormShell>
                {
                    Column = x => x.Description, Width = GridLength.Star
                })
                .EndUpdate();
        }, args =>
        {
            formModel.SelectFilter(args.Filter);
            // Keeps only forms whose AppliesTo equals the simple type name of TParent.
            formModel.Search(x => x.AppliesTo == typeof(TParent).Name);
            return formModel.Refresh(args.Force);
        }, true);
        // Returns the first chosen shell, or null when the popup yields no result.
        return result?.FirstOrDefault();
    }
}
