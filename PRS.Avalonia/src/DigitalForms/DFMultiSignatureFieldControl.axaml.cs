/*
 * A form field collects several named signature images into a dictionary keyed by name and shows
 * them as a horizontally scrolling row of cards. Signatures come from a signature-pad editor
 * reached by navigation, from stored employee records picked in a multi-select list, or through
 * SetValue and SetSerializedValue. Every edit changes the one dictionary, then Update pushes its
 * contents through a subject that the card list is bound to. User edits also call ChangeField, and
 * names are upper-cased before use as keys, so duplicate names are caught regardless of case.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Converters = ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.DigitalForms;

internal partial class DFMultiSignatureFieldControl : DigitalFormFieldControl<DFLayoutMultiSignaturePad, DFLayoutMultiSignaturePadProperties, Dictionary<string, byte[]>, Dictionary<string, byte[]>>
{
    private Grid _grid = null!;
    private ColumnDefinition ButtonColumn = null!;
    private Border Border = null!;

    private bool _isEnabled = true;
    /// <summary>
    /// The single store of signatures; GetValue and GetSerializedValue hand out this same instance.
    /// </summary>
    private readonly Dictionary<string, byte[]> _value = new();
    /// <summary>
    /// Carries the current contents to the card list; a subject holds no value, so the list only
    /// sees pushes made after its binding subscribes.
    /// </summary>
    private readonly Subject<IEnumerable<KeyValuePair<string, byte[]>>> _items = new();

    protected override Control Create()
    {
        // Column 0 holds the card list; the auto column 1 holds the buttons. Rows 0 and 1 take the
        // add and select buttons, the star row 2 pushes the clear button in row 3 to the bottom.
        _grid = new Grid();
        _grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
        ButtonColumn = new ColumnDefinition() { Width = GridLength.Auto };
        _grid.ColumnDefinitions.Add(ButtonColumn);
        _grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        _grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        _grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
        _grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        
        var itemsControl = new ItemsControl()
        {
            ItemsPanel = new FuncTemplate<Panel>(
                () => new StackPanel()
                {
                    Orientation = Orientation.Horizontal
                }),
            ItemTemplate = new FuncDataTemplate<KeyValuePair<string, byte[]>>((value, _) =>
            {
                // Card layout: the image spans both columns of the top row, and the name label and
                // delete button share the bottom row.
                var grid = new Grid();
                grid.AddRow(GridUnitType.Star, 1);
                grid.AddRow(GridUnitType.Auto, 1);
                grid.AddColumn(GridUnitType.Star, 1);
                grid.AddColumn(GridUnitType.Auto, 1);

                var image = new Image()
                {
                    Width = 200,
                    Source = Converters.ByteArrayToImageSourceConverter.Instance.Convert(value.Value),
                    Margin = new Thickness(10),
                };
                var label = new Label()
                {
                    Content = value.Key,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                // The delete button's visibility is read from _isEnabled when the card is built,
                // and it passes the card's key to the delete command.
                var button = new Button()
                {
                    Content = new Image()
                    {
                        Source = Images.cross
                    }.WithClass("Small"),
                    IsVisible = _isEnabled,
                    CommandParameter = value.Key,
                    Command = DeleteSignatureCommand,
                    Classes = { "Standard" }
                };

                grid.AddChild(image, 0, 0, 1, 2);
                grid.AddChild(label, 1, 0, 1, 1);
                grid.AddChild(button, 1, 1, 1, 1);
                
                return new Border()
                {
                    Classes = { "Standard" },
                    Child = grid,
                    Background = new SolidColorBrush(Colors.White)
                };
            })
        };
        
        // Each push becomes a fresh array, so the list sees a new source and rebuilds its cards.
        itemsControl[!ItemsControl.ItemsSourceProperty] =
            _items.Select(x => x.ToArray()).ToBinding();

        // This first push comes after the binding is set up; pushed earlier, the subject would
        // drop it and the list would start blank.
        _items.OnNext(_value);

        var scrollViewer = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = itemsControl
        };

        Border = new Border()
        {
            Classes = { "Standard" },
            Child = scrollViewer
        };

        var addButton = new Button()
        {
            Content = new Image()
            {
                Source = Images.plus,
                Width = 25,
                Height = 25
            },
            Command = AddCommand,
            Classes = { "Standard" }
        };
            
        var selectButton = new Button()
        {
            Content = new Image()
            {
                Source = Images.photolibrary,
                Width = 25,
                Height = 25
            },
            Command = SelectCommand,
            Classes = { "Standard" }
        };

        var clearButton = new Button()
        {
            Content = new Image()
            {
                Source = Images.cross,
                Width = 25,
                Height = 25
            },
            Command = ClearCommand,
            Classes = { "Standard" }
        };
        
        // The bordered list spans all four rows of column 0, beside the button column.
        _grid.AddChild(Border, 0, 0, 4, 1);
        _grid.AddChild(addButton, 0, 1, 1, 1);
        _grid.AddChild(selectButton, 1, 1, 1, 1);
        _grid.AddChild(clearButton, 3, 1, 1, 1);
        return _grid;
    }

    private void Update()
    {
        _items.OnNext(_value);
    }

    [RelayCommand]
    private void Add()
    {
        // The editor gets two callbacks: ValidateName checks a proposed name before saving, and
        // SignatureSaved receives the finished image.
        Navigation.Navigate<DFSignaturePadEditorViewModel>(model =>
        {
            model.ValidateName = ValidateName;
            model.SignatureSaved = SignatureSaved;
        });
    }

    private void SignatureSaved(string name, byte[]? signature)
    {
        // A null signature adds nothing and reports no change.
        if (signature == null)
            return;
        
        // Dictionary.Add throws on a duplicate key; ValidateName rejects names whose upper-case
        // form is already stored, e.g. "smith" when "SMITH" exists.
        _value.Add(name.ToUpper(), signature);
        Update();
        ChangeField();
    }
    
    private async Task<bool> ValidateName(string? name)
    {
        // Each failed check shows a message and returns false, so the editor keeps the name from
        // being used.
        if (name.IsNullOrWhiteSpace())
        {
            await MessageDialog.ShowMessage("Name must not be empty.");
            return false;
        }

        if (_value.ContainsKey(name.ToUpper()))
        {
            await MessageDialog.ShowMessage("This name has already been added.");
            return false;
        }

        return true;
    }

    [RelayCommand]
    private async Task Select()
    {
        var model = new EmployeeDetailModel(ViewModelBase.Repositories.Data, LookupFactory.DefineFilter<Employee>);
        SelectionViewModel.Execute<EmployeeDetailShell>(
            a =>
            {
                a.Columns.BeginUpdate()
                    .Add(new AvaloniaDataGridTextColumn<EmployeeDetailShell>()
                    {
                        Column = x => x.Code,
                        Width = GridLength.Auto
                    })
                    .Add(new AvaloniaDataGridTextColumn<EmployeeDetailShell>()
                    {
                        Column = x => x.Name,
                        Width = GridLength.Star
                    })
                    .EndUpdate();

                // Several employees can be picked at once; the picked rows arrive together in the
                // last callback.
                a.SelectionPageMode = SelectionPageMode.MultiSelect;
            },
            args =>
            {
                // Each load request applies the page's filter to the employee model and refreshes
                // it.
                model.SelectFilter(args.Filter);
                return model.Refresh(args.Force);
            },
            employees =>
            {
                // AddEmployees is not awaited; the continuation runs on the UI context so a
                // failure can be shown in a dialog and logged.
                AddEmployees(employees)
                    .ContinueWith(task =>
                        {
                            if (task.Exception != null)
                            {
                                MessageDialog.ShowError(task.Exception);
                                PlatformTools.Logger.LogExceptionMessage(task.Exception, "");
                            }
                        }, 
                        TaskScheduler.FromCurrentSynchronizationContext()
                    );
            });
    }
    
    private async Task AddEmployees(EmployeeDetailShell[] employees)
    {
        var names = new List<string>();
        var changed = false;
        foreach (var e in employees)
        {
            // Employees whose upper-cased name is already a key are skipped.
            if (_value.ContainsKey(e.Name.ToUpper()))
                continue;
            
            // Employees with a non-empty stored signature are added directly; the rest are listed
            // for the user. E.g. picking A (signed), B (unsigned) and C (already added) adds A,
            // names B in the message and ignores C.
            if (e.Signature != null && e.Signature.Length > 0)
            {
                _value.Add(e.Name.ToUpper(), e.Signature);
                changed = true;
                continue;
            }
            
            names.Add(e.Name);
        }

        if (names.Count > 0)
        {
            var str = string.Join(',', names);
            await MessageDialog.ShowMessage("The following people do not have a signature saved in the system, and will have to be added manually:\n" + str);
        }

        // The list is refreshed and a change reported only if at least one signature was added.
        if (changed)
        {
            Update();
            ChangeField();
        }
    }

    [RelayCommand]
    private void Clear()
    {
        _value.Clear();
        Update();
        ChangeField();
    }

    [RelayCommand]
    private void DeleteSignature(string key)
    {
        // The key is the card's stored upper-case name, so it matches the dictionary entry
        // exactly.
        _value.Remove(key);
        Update();
        ChangeField();
    }

    public override Dictionary<string, byte[]> GetSerializedValue()
    {
        return _value;
    }

    public override Dictionary<string, byte[]> GetValue()
    {
        return _value;
    }

    /// <summary>
    /// Replaces the contents in place, keeping the same instance, and refreshes the list without
    /// calling ChangeField.
    /// </summary>
    public override void SetSerializedValue(Dictionary<string, byte[]>? value)
    {
        _value.Clear();
        if (value != null)
            _value.AddRange(value);
        Update();
    }

    public override void SetValue(Dictionary<string, byte[]>? value)
    {
        SetSerializedValue(value);
    }

    protected override bool IsEmpty()
    {
        return _value.Count == 0;
    }

    public override void SetBackground(IBrush? brush, bool defaultColour)
    {
        // Only the border around the card list is coloured, not the button column.
        Border.Background = brush;
    }

    public override void SetEnabled(bool enabled)
    {
        // A zero-width column hides the add, select and clear buttons; Update rebuilds the cards
        // so their delete buttons follow the new _isEnabled.
        ButtonColumn.Width = enabled ? GridLength.Auto : new GridLength(0);
        _isEnabled = enabled;
        Update();
    }

    public override bool GetEnabled()
    {
        return _isEnabled;
    }
}
