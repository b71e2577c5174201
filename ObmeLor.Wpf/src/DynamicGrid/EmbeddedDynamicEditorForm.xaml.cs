/*
 * A UserControl that wraps the DynamicEditorGrid named Editor and implements IDynamicEditorForm
 * for a set of BaseObject items edited together. Setup sets the underlying type, pages and custom
 * buttons. Assigning Items then loads the current pages, sets the initial changed state and
 * subscribes to page changes, so pages given to a later Setup are not loaded by that earlier
 * assignment. The Editor_ handlers show a value only when every item holds the same one, and they
 * write values to all items. Edits pass through DoChanged, which clears the validation flag and
 * refreshes OK and Cancel; SaveItem validates again only if nothing has been validated since the
 * last edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public partial class EmbeddedDynamicEditorForm : UserControl, IDynamicEditorForm
{
    #region IDynamicEditorForm

    /// <summary>
    /// Setup replaces this collection; the Items setter loads and subscribes whichever instance is
    /// current at that moment.
    /// </summary>
    public DynamicEditorPages Pages { get; private set; } = new DynamicEditorPages();
    public event OnBeforeLoad? OnBeforeLoad;
    public void BeforeLoad()
    {
        OnBeforeLoad?.Invoke(this);
    }
    public event OnAfterLoad? OnAfterLoad;
    public void AfterLoad()
    {
        OnAfterLoad?.Invoke(this);
    }
    public event EventHandler? OnChanged;

    /// <summary>
    /// A public delegate field, not an event; Editor_OnEditorCreated invokes it.
    /// </summary>
    public DynamicEditorGrid.EditorCreatedHandler? OnEditorCreated;

    /// <summary>
    /// Tracks edits for DisableOKIfUnchanged; it is set by the Items setter and by DoChanged.
    /// </summary>
    private bool bChanged = false;
    /// <summary>
    /// True after a successful Validate with no edit since, which lets SaveItem skip a second
    /// validation after the OK button has already validated.
    /// </summary>
    private bool _validated;
    
    public void DoChanged()
    {
        bChanged = true;
        // Any edit makes an earlier validation stale, so the next SaveItem validates again.
        _validated = false;

        OnChanged?.Invoke(this, EventArgs.Empty);

        UpdateButtonEnabled();
    }

    private BaseObject[] _items;
    private bool _disableIfUnchanged;

    public BaseObject[] Items
    {
        get => _items;
        set
        {
            _items = value;
            // Slug is the last dot-separated segment of the first item's EntityName(): "A.B.C"
            // gives "C". With no first item it is the empty string.
            DynamicEditorFormModel.Slug = Items?.FirstOrDefault()?.GetType().EntityName().Split('.').Last() ?? "";
            
            Editor.Load(Pages);

            // New data starts as changed, so OK stays enabled under DisableOKIfUnchanged. Example:
            // one saved Entity plus one whose ID is Guid.Empty gives true, as does any item that
            // is not an Entity.
            bChanged = _items.Any(x => x is not Entity entity || entity.ID == Guid.Empty);
            
            UpdateButtonEnabled();

            foreach (var page in Pages)
            {
                // Every page change feeds the form's change tracking through DoChanged.
                page.OnChanged += (_, _) =>
            {
                DoChanged();
            };
            }
        }
    }

    public BaseDynamicGridEditModel? Model
    {
        get => Editor.Model;
        set => Editor.Model = value;
    }

    public bool ReadOnly
    {
        get => Editor.ReadOnly;
        set
        {
            Editor.ReadOnly = value;
            UpdateButtonEnabled();
        }
    }
    
    public bool DisableOKIfUnchanged
    {
        get => _disableIfUnchanged;
        set
        {
            _disableIfUnchanged = value;
            UpdateButtonEnabled();
        }
    }

    private bool _hideButtons;

    public bool HideButtons
    {
        get => _hideButtons;
        set
        {
            _hideButtons = value;
            // Only OK and Cancel collapse; custom buttons in the Buttons panel stay visible.
            OKButton.Visibility = CancelButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private bool _highlightButtons;


    public bool HighlightButtons
    {
        get => _highlightButtons;
        set
        {
            // Both buttons are restyled at once: green for OK, red for Cancel, or the neutral look
            // when turned off.
            _highlightButtons = value;

            UpdateButtonHighlight(OKButton, Colors.DarkGreen, Colors.LimeGreen, Colors.White);
            UpdateButtonHighlight(CancelButton, Colors.Firebrick, Colors.Red, Colors.White);
        }
    }


    public double ContentWidth => Editor.TotalWidth;
    public double ContentHeight => Editor.TotalHeight;

    private void UpdateButtonEnabled()
    {
        // Example: with ReadOnly false, DisableOKIfUnchanged true and no edits, OK is disabled
        // until the first DoChanged. Cancel depends only on ReadOnly.
        OKButton.IsEnabled = !ReadOnly && (!DisableOKIfUnchanged || bChanged == true);
        CancelButton.IsEnabled = !ReadOnly;
    }

    private void UpdateButtonHighlight(Button button, Color border, Color background, Color foreground)
    {
        // When highlighting is off, the passed colours are ignored and the button gets a gray
        // border, a Gainsboro background, black normal-weight text.
        button.BorderBrush = _highlightButtons ? new SolidColorBrush(border) : new SolidColorBrush(Colors.Gray);
        button.Background = _highlightButtons ? new SolidColorBrush(background) : new SolidColorBrush(Colors.Gainsboro);
        button.Foreground = _highlightButtons ? new SolidColorBrush(foreground) : new SolidColorBrush(Colors.Black);
        button.FontWeight = _highlightButtons ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>
    /// Defaults to true through the metadata.
    /// </summary>
    public static readonly DependencyProperty ButtonsVisibleProperty = DependencyProperty.Register(nameof(ButtonsVisible), typeof(bool), typeof(EmbeddedDynamicEditorForm), new UIPropertyMetadata(true));

    public bool ButtonsVisible
    {
        get => (bool)GetValue(ButtonsVisibleProperty);
        set
        {
            // Values set through bindings or styles go straight to the DependencyProperty and skip
            // this setter, which is why OnApplyTemplate applies both visibility states again.
            SetValue(ButtonsVisibleProperty, value);
            UpdateButtonsRowVisibility();
        }
    }

    private void UpdateButtonsRowVisibility()
    {
        // A zero-pixel row hides the whole button strip, custom buttons included, unlike
        // HideButtons.
        ButtonRow.Height = ButtonsVisible ? new GridLength(1, GridUnitType.Auto) : new GridLength(0, GridUnitType.Pixel);
    }
        
    public static readonly DependencyProperty TabsVisibleProperty = DependencyProperty.Register(nameof(TabsVisible), typeof(bool), typeof(EmbeddedDynamicEditorForm), new UIPropertyMetadata(true));

    public bool TabsVisible
    {
        get => (bool)GetValue(TabsVisibleProperty);
        set 
        { 
            SetValue(TabsVisibleProperty, value); 
            UpdateTabsVisibility();
        }
    }

    private void UpdateTabsVisibility()
    {
        Editor.TabStripVisible = TabsVisible;
    }

    public event OnValidateData? OnValidateData;
    /// <summary>
    /// OnCustomiseColumns and the other members written as properties are single callbacks, not
    /// events, and ClearEvents leaves them set.
    /// </summary>
    public OnCustomiseColumns? OnCustomiseColumns { get; set; }
        
    public OnDefineLookupFilter? OnDefineFilter { get; set; }
    public OnDefineLookup? OnDefineLookups { get; set; }
    public DefineEditorEventHandler? OnDefineEditor { get; set; }
    public event OnFormCustomiseEditor? OnFormCustomiseEditor;
    public OnReconfigureEditors? OnReconfigureEditors { get; set; }

    public event OnCreateEditorControl? OnCreateEditorControl;

    public event EditorValueChangedHandler? OnEditorValueChanged;

    public event OnAfterEditorValueChanged? OnAfterEditorValueChanged;

    public event OnSelectPage? OnSelectPage;

    public DynamicGridSaveEvent? OnSaveItem { get; set; }

    public delegate void OKEvent();

    public event OKEvent? OnOK;

    public delegate void CancelEvent();

    public event CancelEvent? OnCancel;

    public event IDynamicEditorForm.OnReloadEventHandler? OnReload;
    #endregion
        
    #region EmbeddedDynamicEditorForm

    public EmbeddedDynamicEditorForm()
    {
        InitializeComponent();
        // Runs the ReadOnly setter so the buttons begin with a consistent enabled state.
        ReadOnly = false;
        // Gives the grid a back reference to this form.
        Editor.Form = this;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateButtonsRowVisibility();
        UpdateTabsVisibility();
    }

    public EmbeddedDynamicEditorForm(Type type, DynamicEditorPages? pages = null,
        DynamicEditorButtons? buttons = null, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false)
        : this()
    {
        Setup(type, pages, buttons, PageDataHandler, PreloadPages);
    }

    /// <summary>
    /// Returns null when no OnDefineFilter callback is set.
    /// </summary>
    private IFilter? Editor_OnDefineFilter(Type type, string column)
    {
        return OnDefineFilter?.Invoke(type, column);
    }

    /// <summary>
    /// Clears only these six events. OnOK, OnCancel, OnChanged, OnReload, the load events and the
    /// property callbacks keep their handlers.
    /// </summary>
    private void ClearEvents()
    {
        OnCreateEditorControl = null;
        OnEditorValueChanged = null;
        OnFormCustomiseEditor = null;
        OnAfterEditorValueChanged = null;
        OnSelectPage = null;
        OnValidateData = null;
    }


    public void Setup(Type type, DynamicEditorPages? pages = null,
        DynamicEditorButtons? buttons = null, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false)
    {
        // Handlers for the cleared events must be attached after Setup, or they are lost here.
        ClearEvents();
        Editor.UnderlyingType = type;
        Editor.OnLoadPage = (page) =>
        {
                // Items is read when a page loads, not when Setup runs, so Items must be non-empty
                // by then; only the first item is loaded into the page.
                page.Load(Items.First(), PageDataHandler);
        };
        Editor.PreloadPages = PreloadPages;

        // A null argument gives an empty page set.
        Pages = pages ?? new DynamicEditorPages();

        // Custom buttons are rebuilt on each Setup, which also removes any added through
        // AddButton.
        Buttons.Children.Clear();
        if (buttons != null)
        {
            foreach (var button in buttons)
            {
                var btn = new Button();
                btn.Style = DynamicGridButtonStyle.Rounded;
                btn.Background = new SolidColorBrush(Colors.White);
                btn.BorderBrush = new SolidColorBrush(Colors.Gray);
                btn.BorderThickness = new Thickness(0.75);
                UpdateButton(btn, button.Image, button.Name);
                // Btn_Click reads the descriptor back from Tag, and the descriptor keeps
                // references to its Button and this form.
                btn.Tag = button;
                btn.Margin = new Thickness(0, 0, 5, 0);
                btn.Padding = new Thickness(5, 0, 5, 0);
                btn.Click += Btn_Click;
                Buttons.Children.Add(btn);
                button.Button = btn;
                button.Form = this;

            }
        }
    }

    public void UnloadEditorPages(bool saved)
    {
        Editor.UnloadPages(saved);
    }

    /// <summary>
    /// Builds an image and then a label in a horizontal row; with no image and empty text the
    /// button gets an empty panel.
    /// </summary>
    protected void UpdateButton(Button button, ImageSource? image, string? text)
    {
        var content = new StackPanel();
        content.Orientation = Orientation.Horizontal;
        if (image != null)
        {
            var img = new Image();
            img.Source = image;
            img.Margin = new Thickness(3);
            content.Children.Add(img);
        }

        if (!string.IsNullOrEmpty(text))
        {
            var label = new Label();
            label.Content = text;
            label.VerticalAlignment = VerticalAlignment.Stretch;
            label.VerticalContentAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(2, 0, 5, 0);
            content.Children.Add(label);
        }

        button.Content = content;
    }

    private Dictionary<string, object> EditorValueChanged(IDynamicEditorForm sender, string name, object? value)
    {
        // When OnEditorValueChanged has subscribers, the value returned by the last one is used.
        // Otherwise DynamicGridUtils.UpdateEditorValue is applied across all items.
        return OnEditorValueChanged is not null
            ? OnEditorValueChanged(sender, name, value)
            : DynamicGridUtils.UpdateEditorValue(_items, name, value);
    }
    #endregion

    private void Editor_OnEditorCreated(object? sender, double height, double width)
    {
        OnEditorCreated?.Invoke(sender, height, width);
        // Stretches the grid to fill the control once editors are created.
        Editor.VerticalAlignment = VerticalAlignment.Stretch;
        Editor.HorizontalAlignment = HorizontalAlignment.Stretch;
    }


    private void Editor_OnCustomiseColumns(object sender, DynamicGridColumns columns)
    {
        // Columns are rebuilt from the first item's runtime type. With no items the list stays
        // empty before OnCustomiseColumns sees it.
        columns.Clear();
        if (_items != null && _items.Any())
        {
            columns.ExtractColumns(_items.First().GetType());
        }

        OnCustomiseColumns?.Invoke(this, columns);
    }

    /// <summary>
    /// Only buttons created in Setup carry a DynamicEditorButton in Tag; buttons added through
    /// AddButton need their own click handling.
    /// </summary>
    private void Btn_Click(object sender, RoutedEventArgs e)
    {
        (((Button)sender).Tag as DynamicEditorButton)!.Click();
    }

    public bool Validate()
    {
        // A null or empty result passes. Example: messages "A" and "B" show as "- A" and "- B" on
        // separate lines under the heading.
        var messages = OnValidateData?.Invoke(this, Items);

        if (messages != null && messages.Any())
        {
            MessageWindow.ShowMessage(
                $"The following errors have been found with your data!\nPlease correct them and try again.\n\n- {string.Join("\n- ", messages)}",
                "Validation Error");
            return false;
        }

        // Set only on success, so a failed validation never lets SaveItem skip the check.
        _validated = true;
        return true;
    }


    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate())
        {
            return;
        }

        // OK only validates and raises OnOK; saving and closing are left to subscribers.
        OnOK?.Invoke();
    }

    /// <summary>
    /// A model, when present, handles the revert; otherwise each item reverts its own changes.
    /// Pages are cancelled in both cases. The Cancel button does not call this method and only
    /// raises OnCancel.
    /// </summary>
    public void CancelItem()
    {
        if (Model != null)
        {
            Model.Cancel();
        }
        else
        {
            foreach (var item in _items)
                item.CancelChanges();
        }

        foreach (var page in Editor.Pages)
        {
            page.Cancel();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        OnCancel?.Invoke();
    }

    public void SaveItem(CancelEventArgs e)
    {
        // Skips validation right after a successful Validate, such as an OK click followed by a
        // save.
        if (!_validated)
        {
            if (!Validate())
            {
                // A failed validation stops the save through the shared CancelEventArgs.
                e.Cancel = true;
                return;
            }
        }

        OnSaveItem?.Invoke(this, e);

        // Reset whether or not a subscriber cancelled, so the next save validates again.
        _validated = false;
    }


    #region Editor Value

    public bool TryFindEditor(string columnname, [NotNullWhen(true)] out IDynamicEditorControl? editor)
        => Editor.TryFindEditor(columnname, out editor);
    /// <summary>
    /// The column must have an editor; FindEditor returns null otherwise and the dereference
    /// throws.
    /// </summary>
    public object? GetEditorValue(string columnName)
        => this.FindEditor(columnName)!.GetValue(columnName);
    public void SetEditorValue(string columnName, object? value)
         => this.FindEditor(columnName)!.SetValue(columnName, value);

    #endregion
        
    /// <summary>
    /// The layout calls only pass through to the grid.
    /// </summary>
    public void SetLayoutType<T>() where T : DynamicEditorGridLayout
    {
        Editor.SetLayoutType<T>();
    }

    public void SetLayoutType(Type t)
    {
        Editor.SetLayoutType(t);
    }

    public void SetLayout(DynamicEditorGridLayout layout)
    {
        Editor.SetLayout(layout);
    }

    #region Editor Events

    private void Editor_OnSelectPage(DynamicEditorGrid sender, BaseObject[] items)
    {
        OnSelectPage?.Invoke(sender, items);
    }

    /// <summary>
    /// Whether the pages were saved picks the hook: false calls BeforeSave and true calls
    /// AfterSave. Both act on the first item only.
    /// </summary>
    private void Editor_OnUnloadPage(IDynamicEditorPage page, bool saved)
    {
        if (!saved)
        {
            page.BeforeSave(Items.First());
        }
        else
        {
            page.AfterSave(Items.First());
        }
    }


    private Dictionary<string, object>? Editor_OnAfterEditorValueChanged(DynamicEditorGrid sender,
        AfterEditorValueChangedArgs args)
    {
        // Only a non-empty set of changed values marks the form as changed; the subscriber's
        // result is returned either way.
        if (args.ChangedValues.Count() > 0)
            DoChanged();
        return OnAfterEditorValueChanged?.Invoke(sender, args);
    }

    private void Editor_OnReconfigureEditors(DynamicEditorGrid sender)
    {
        OnReconfigureEditors?.Invoke(sender);
    }

    private void Editor_OnGridCustomiseEditor(DynamicEditorGrid sender, DynamicGridColumn column, BaseEditor editor)
    {
        // Subscribers get this form and every item, not the grid sender.
        OnFormCustomiseEditor?.Invoke(this, Items, column, editor);

    }

    private decimal Editor_OnGetSequence(DynamicGridColumn column)
    {
        // Uses the property sequence of the first item's type, or 0.1 when there are no items.
        return _items.Any() ? _items.First().GetType().GetPropertySequence(column.ColumnName) : 0.1m;
    }

    private void Editor_OnDefineLookups(ILookupEditorControl editor)
    {
        OnDefineLookups?.Invoke(editor);
    }

    private BaseObject[] Editor_GetItems() => _items;

    private BaseEditor Editor_OnGetEditor(DynamicGridColumn column)
    {
        // Editors are chosen in this order. No items or no schema property gives a NullEditor. A
        // NullEditor in the schema is cloned, so the field stays hidden. A CustomProperty clones
        // its own editor. Any other property asks OnDefineEditor for the first item, then falls
        // back to a clone of the column's editor.
        if (_items is not null && _items.Any())
        {
            // The schema lookup uses Editor.UnderlyingType from Setup, not the runtime type of the
            // items.
            var property = DatabaseSchema.Property(Editor.UnderlyingType, column.ColumnName);
            if (property == null)
                return new NullEditor();
            if (property.Editor is NullEditor)
                return property.Editor.CloneEditor();
            BaseEditor editor = property switch
            {
                CustomProperty => property.Editor.CloneEditor(),
                _ => OnDefineEditor?.Invoke(_items[0], column) ?? column.Editor.CloneEditor()
            };
            
            if (property is not CustomProperty)
            {
                // Overridden editors keep the page and caption the schema assigns.
                var p = property.Editor;
                editor.Page = p.Page;
                editor.Caption = p.Caption;
            }
            return editor;
        }

        return new NullEditor();

    }

    private object? Editor_OnGetPropertyValue(object sender, string column)
    {
        if (!_items.Any()) return null;

        object? data;
        try
        {
            // When reading the property throws, the value is taken from UserProperties, or null if
            // the key is absent.
            data = _items.First().GetPropertyValue(column);
        }
        catch
        {
            data = _items.First().UserProperties.ContainsKey(column) ?
                _items.First().UserProperties[column] :
                null;
        }

        // A null result means both "no shared value" and a value that is really null; the two
        // cannot be told apart.
        if (data == null) return null;

        foreach (BaseObject o in _items)
        {
            object? value;
            try
            {
                value = o.GetPropertyValue(column);
            }
            catch
            {
                value = o.UserProperties.ContainsKey(column) ? o.UserProperties[column] : null;
            }

            if (value == null)
                return null;
            // Any item whose value differs returns null. Example: values 5, 5, 7 give null, while
            // 5, 5, 5 give 5.
            if (!value.Equals(data))
                return null;
        }

        return data;
    }

    private void Editor_OnSetPropertyValue(object sender, string column, object? value)
    {
        foreach (BaseObject o in _items)
        {
            // A key already in UserProperties takes the write; otherwise the ordinary property is
            // set, item by item.
            if (o.UserProperties.ContainsKey(column))
            {
                o.UserProperties[column] = value;
            }
            else
            {
                o.SetPropertyValue(column, value);
            }
        }
    }

    public void AddButton(Button button)
    {
        // Adds to the panel Setup clears, so call this after Setup.
        Buttons.Children.Add(button);
    }


    private Dictionary<string, object> Editor_OnEditorValueChanged(DynamicEditorGrid sender, string name,
        object? value)
    {
        // The grid sender is replaced by this form before reaching EditorValueChanged.
        return EditorValueChanged(this, name, value);
    }

    private void Editor_OnReload(DynamicEditorGrid sender)
    {
        // Subscribers receive this form rather than the grid.
        OnReload?.Invoke(this);
    }

    private void Editor_OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
    {
        OnCreateEditorControl?.Invoke(column, editor, control);
    }
        
    #endregion
}
