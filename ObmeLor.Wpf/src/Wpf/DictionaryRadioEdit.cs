/*
 * Shows a modal dialog for picking one dictionary entry through radio items. Execute wraps each
 * key and display string in a DictionaryRadioItem and checks the one equal to the current result.
 * It passes the list, title and description to the window's view model, and after OK copies the
 * key of list.Selected back into result. DictionaryRadioList keeps Selected as a dependency
 * property and unchecks the other items when it is assigned through its property setter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;

namespace ObmeLor.Wpf;

public class DictionaryRadioList : DependencyObject
{

    /// <summary>
    /// Unchecks every item not equal to selected; when selected is null no item equals it, so all
    /// items end up unchecked.
    /// </summary>
    private void Select(DictionaryRadioItem selected)
    {
        foreach (DictionaryRadioItem item in Items.Where(x => !Equals(x, selected)).ToArray())
        {
            item.Checked = false;
        }
    }
    
    private static readonly DependencyProperty SelectedProperty =
        DependencyProperty.Register("Selected", typeof(DictionaryRadioItem), typeof(DictionaryRadioList));
    
    public DictionaryRadioItem? Selected
    {
        get => GetValue(SelectedProperty) as DictionaryRadioItem;
        set
        {
            SetValue(SelectedProperty, value);
            // This runs only when this CLR setter is called; a write straight to SelectedProperty
            // through SetValue or a binding skips the unchecking. If value is not in Items,
            // FirstOrDefault yields null and every item is unchecked.
            Select(Items.FirstOrDefault(x => Equals(x, value)));
        }
    }
    

    private static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register("Items", typeof(CoreObservableCollection<DictionaryRadioItem>),
            typeof(DictionaryRadioList));
    
    public CoreObservableCollection<DictionaryRadioItem> Items
    {
        get => (CoreObservableCollection<DictionaryRadioItem>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }
    

    public DictionaryRadioList()
    {
        Items = new CoreObservableCollection<DictionaryRadioItem>();
    }
}

public class DictionaryRadioEditViewModel : DependencyObject
{
    private static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string),
        typeof(DictionaryRadioEditViewModel));

    public string? Title
    {
        get => GetValue(TitleProperty) as string;
        set => SetValue(TitleProperty, value);
    }
    
    private static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(string),
        typeof(DictionaryRadioEditViewModel));

    public string? Description
    {
        get => GetValue(DescriptionProperty) as string;
        set => SetValue(DescriptionProperty, value);
    }
    
    private static readonly DependencyProperty ListProperty = DependencyProperty.Register("List",
        typeof(DictionaryRadioList),
        typeof(DictionaryRadioEditViewModel));

    public DictionaryRadioList? List
    {
        get => GetValue(ListProperty) as DictionaryRadioList;
        set => SetValue(ListProperty, value);
    }
    
}

public partial class DictionaryRadioEdit : ThemableWindow
{
    public DictionaryRadioEdit(DictionaryRadioList list, string title, string description)
    {
        InitializeComponent();

        ViewModel.Title = title;
        ViewModel.Description = description;
        ViewModel.List = list;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static bool Execute<T>(Dictionary<T, string> values, string title, string description, ref T result)
    {
        var list = new DictionaryRadioList();
        foreach (var key in values.Keys)
        {
            list.Items.Add(new DictionaryRadioItem(list)
                {
                    Key = key, Value = values[key],
                    Checked = Equals(result, key)
                }
            );
        }

        var dialog = new DictionaryRadioEdit(list, title, description);
        // ShowDialog returns a nullable bool; a null result counts as cancelled, just like the
        // false set by Cancel_Click.
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            // Key is cast back to T; with nothing selected, result is overwritten with default,
            // such as 0 for int, and the next line returns false even though result changed.
            result = list.Selected is null ? default : (T)list.Selected.Key;
            return list.Selected is not null && result is not null;
        }

        return false;
    }
}
