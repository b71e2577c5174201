/*
 * Builds a WPF tab item whose close and context-menu actions are ICommand values created in the
 * constructor and stored in dependency properties. Closing asks OnCloseTab subscribers or, when
 * there are none, a Yes/No message box. A confirmed close then removes the item from a parent
 * DynamicTabControl and executes that control's ChangedCommand. The context menu gets a rename
 * entry when CanRename is true. Renaming raises OnTabRenamed, whose handlers may rewrite the new
 * name, before Header changes and the parent is notified the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors.Core;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class DynamicTabItem : TabItem
{
    public static readonly DependencyProperty CloseTabCommandProperty =
        DependencyProperty.Register("CloseTabCommand", typeof(ICommand), typeof(DynamicTabItem));

    public static readonly DependencyProperty SelectedBackgroundProperty =
        DependencyProperty.Register("SelectedBackground", typeof(Brush), typeof(DynamicTabItem));

    public static readonly DependencyProperty SelectedForegroundProperty =
        DependencyProperty.Register("SelectedForeground", typeof(Brush), typeof(DynamicTabItem));

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public static readonly DependencyProperty CanCloseProperty =
        DependencyProperty.Register("CanClose", typeof(bool), typeof(DynamicTabItem),
            new PropertyMetadata(false));

    public static readonly DependencyProperty ContextMenuCommandProperty =
        DependencyProperty.Register("ContextMenuCommand", typeof(ICommand), typeof(DynamicTabItem));

    public static readonly DependencyProperty CanRenameProperty =
        DependencyProperty.Register("CanRename", typeof(bool), typeof(DynamicTabItem),
            new PropertyMetadata(false));
    
    static DynamicTabItem()
    {
        // Makes WPF look up the implicit style keyed by DynamicTabItem instead of inheriting
        // TabItem's template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DynamicTabItem),
            new FrameworkPropertyMetadata(typeof(DynamicTabItem)));
    }

    public DynamicTabItem()
    {
        VerticalAlignment = VerticalAlignment.Stretch;
        CloseTabCommand = new ActionCommand(() =>
        {
            var close = false;

            // Any subscriber takes over the decision, so the message box appears only when nobody
            // handles OnCloseTab.
            if (OnCloseTab is not null)
            {
                var args = new DynamicTabControlEventArgs()
                {
                    TabItem = this
                };
                OnCloseTab?.Invoke(this, args);

                // One args object is shared by all handlers, so the last value written to Cancel
                // decides.
                close = !args.Cancel;
            }
            else
            {
                close = (MessageBox.Show("Are you sure you wish to close this tab?", "Close Tab", MessageBoxButton.YesNo) ==
                         MessageBoxResult.Yes);
            }
            
            if (close)
            {
                // If Parent is not a DynamicTabControl, a confirmed close removes nothing and
                // raises no change.
                if (Parent is DynamicTabControl parent)
                {
                    parent.Items.Remove(this);
                    // Runs after the removal, so the change notification sees the items without
                    // this tab.
                    parent.ChangedCommand.Execute(null);
                }
            }
        });

        ContextMenuCommand = new ActionCommand(() =>
        {
            var menu = new ContextMenu();
            

            if (CanRename)
            {
                var items = menu.Items;
                var item = new MenuItem();
                item.Header = "Rename Tab";
                item.Command = new ActionCommand(() =>
                {
                    var text = Header.ToString() ?? "";
                    // The edited value comes back through text, and it is applied only when
                    // Execute returns true.
                    if (ObmeLor.Wpf.Editors.TextEdit.Execute("Rename Tab", ref text))
                    {
                        var args = new DynamicTabItemRenamedEventArgs()
                        {
                            OldName = Header.ToString() ?? "",
                            NewName = text
                        };
                        // Handlers may overwrite NewName, and Header takes args.NewName rather
                        // than the dialog text.
                        OnTabRenamed?.Invoke(this, args);
                        Header = args.NewName;
                        if (Parent is DynamicTabControl parent)
                        {
                            parent.ChangedCommand.Execute(null);
                        }
                    }
                });
                items.Add(item);
            }
            // Subscribers can add entries to Menu or replace it entirely, and whatever args.Menu
            // holds is opened unless they set Cancel.
            if (OnContextMenuOpening is not null)
            {
                var args = new DynamicTabItemContextMenuEventArgs()
                {
                    Menu = menu
                };
                OnContextMenuOpening(this, args);
                if (!args.Cancel)
                    args.Menu.IsOpen = true;
            }
            else
            {
                // With no subscriber, the menu would be empty without the rename entry, so it
                // opens only when CanRename is true.
                menu.IsOpen = CanRename;
            }

            
        });
    }

    /// <summary>
    /// Raised by CloseTabCommand; setting Cancel in the args keeps the tab open.
    /// </summary>
    public event DynamicTabItemCloseEvent OnCloseTab;

    public ICommand CloseTabCommand
    {
        get
        {
            return GetValue(CloseTabCommandProperty) as ICommand;
        }
        set
        {
            SetValue(CloseTabCommandProperty, value);
        }
    }

    public Brush SelectedBackground
    {
        get
        {
            return (Brush)GetValue(SelectedBackgroundProperty);
        }
        set
        {
            SetValue(SelectedBackgroundProperty, value);
        }
    }
    public Brush SelectedForeground
    {
        get
        {
            return (Brush)GetValue(SelectedForegroundProperty);
        }
        set
        {
            SetValue(SelectedForegroundProperty, value);
        }
    }

    public bool CanClose
    {
        get
        {
            return (bool)GetValue(CanCloseProperty);
        }
        set
        {
            SetValue(CanCloseProperty, value);
        }
    }

    public event DynamicTabItemContextMenuEvent OnContextMenuOpening;

    public ICommand ContextMenuCommand
    {
        get
        {
            return GetValue(ContextMenuCommandProperty) as ICommand;
        }
        set
        {
            SetValue(ContextMenuCommandProperty, value);
            
        }
    }

    public bool CanRename
    {
        get
        {
            return (bool)GetValue(CanRenameProperty);
        }
        set
        {
            SetValue(CanRenameProperty, value);
        }
    }

    /// <summary>
    /// Raised after the rename dialog succeeds and before Header is updated.
    /// </summary>
    public event DynamicTabItemRenamedEvent OnTabRenamed;
}
