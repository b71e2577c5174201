/*
 * Adds an issues column at the start of a grid of entities carrying a Problem record, with a
 * warning icon for rows that have notes: full strength while unresolved, faded once resolved.
 * Notes containing the user's exclude text, saved per entity type and refreshed when the column
 * filter changes, do not count toward the icon. The context menu, offered only to users who may
 * manage problems, creates, adds, edits or resolves issues. Saves go through Client.Save, whose
 * callback moves to the UI thread before updating the parent grid or showing the error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Configuration;
using ObmeLor.Clients;
using ObmeLor.WPF;
using ObmeLor.Wpf.Editors;

namespace ObmeLor.DynamicGrid;

    public class DynamicProblemsColumn<TEntity> : DynamicImageColumn where TEntity: Entity, IRemotable, IPersistent, IProblems, new()
    {
        private readonly IDynamicGrid<TEntity> _parent;
        
        public Func<IIssues[], FrameworkElement>? CustomiseEditor { get; set; } = null;

        public Action<IIssues[], FrameworkElement>? IssuesUpdated { get; set; } = null;

        /// <summary>
        /// Loaded once per column from the user configuration keyed by entity type name, then
        /// replaced by the filter's text in the FilterChanged handler.
        /// </summary>
        private string _excludeText = new UserConfiguration<ProblemsColumnFilterSettings>($"ProblemsFilter.{typeof(TEntity).Name}").Load().ExcludeText;

        /// <summary>
        /// Static fields of a generic type are shared per closed type, so all columns for the same
        /// entity type share these icons; the faded one is the same icon at 0.3 strength.
        /// </summary>
        private static readonly ImageSource _warning = Lucide.circle_alert;
        private static readonly ImageSource _fadewarning = ImageUtils.Fade(Lucide.circle_alert, 0.3f);

        public DynamicProblemsColumn(IDynamicGrid<TEntity> parent) : base()
        {
            Image = IssuesImage;
            GetFilter = () =>
            {
                var result = new ProblemsColumnFilter<TEntity>();
                result.FilterChanged += (filter) =>
                {
                    _excludeText = result.ExcludeText;
                };
                return result;
            };
            ContextMenu = CreateIssuesMenu;
            ToolTip = CreateIssuesToolTip;

            _parent = parent;
            Position = DynamicActionColumnPosition.Start;
            
            // Add the problems columns to the column manager
            if (typeof(TEntity).GetInterfaceDefinition(typeof(IProblems<>)) is { } problemsDefinition)
            {
                var columns = DynamicGridUtils.LoadEditorColumns(problemsDefinition.GenericTypeArguments[0], null);
                foreach (var column in columns)
                    _parent.AddHiddenColumn($"Problem.{column.Name}");
            }
        }

        private IEnumerable<Tuple<string, object>> FilterData()
        {
            yield return new Tuple<string, object>("Active Issues", true);
            yield return new Tuple<string, object>("No Issues", false);
        }

        private bool DoFilterIssues(CoreRow row, Predicate<object> filter)
        {
            var issues = row?.Get<TEntity, string[]>(x => x.Problem.Notes)?.Any() == true;
            return filter(issues);
        }

        private IEnumerable<string> GetActiveNotes(string[] notes)
        {
            // Blank or whitespace exclude text hides nothing; otherwise matching is a
            // case-insensitive substring test, e.g. exclude text "stock" drops the note "Low
            // Stock".
            if (!string.IsNullOrWhiteSpace(_excludeText))
            {
                return notes.Where(n => n.Contains(_excludeText, StringComparison.OrdinalIgnoreCase) == false);
            }
            return notes;
        }
        
        private ImageSource? IssuesImage(CoreRow? row)
        {
            var notes = row?.Get<TEntity, string[]>(x => x.Problem.Notes) ?? [];
            
            // A null row, a row without notes, or one whose notes are all excluded gets no icon.
            if (!GetActiveNotes(notes).Any()) return null;

            if (row?.Get<TEntity, DateTime>(x => x.Problem.Resolved).IsEmpty() == true) return _warning;
            return _fadewarning;
        }

        private FrameworkElement CreateIssuesToolTip(DynamicActionColumn column, CoreRow row)
        {
            var notes = row?.Get<TEntity, string[]>(x => x.Problem.Notes) ?? [];
            
            // The tooltip lists every note, including those the exclude text hides from the icon.
            return TextToolTip(NotesEditor.FormatNotes(notes));
        }

        private MenuItem CreateMenu(string caption, RoutedEventHandler click)
        {
            var result = new MenuItem() { Header = caption };
            result.Click += click;
            return result;
        }
        private ContextMenu? CreateIssuesMenu(CoreRow[] rows)
        {
            if (rows == null || rows.Length == 0)
                return null;
            
            if (!Security.CanManageProblems<TEntity>())
                return null;

            // True when any selected row has at least one note; a null notes array counts as none.
            var activeIssues = rows.Any(r => r.Get<TEntity, string[]>(x => x.Problem.Notes)?.Length > 0);
            
            var result = new ContextMenu();
            // With no notes anywhere the editor opens; several rows with notes get one text
            // appended to each; a single row with notes can be edited in full or resolved.
            if (!activeIssues)
            {
                result.Items.Add(CreateMenu("Create Issue", 
                    (o, e) => EditIssues(rows)));
            }
            else if (rows.Length > 1)
            {
                result.Items.Add(CreateMenu("Add Issue", 
                    (o, e) => AddIssue(rows)));
            }
            else
            {
                result.Items.Add(CreateMenu("Update Issues", 
                    (o, e) => EditIssues(rows)));
                if (Security.CanManageProblems<TEntity>())
                {
                    result.Items.Add(new Separator());
                    result.Items.Add(CreateMenu("Mark as Resolved", 
                        (o, e) => ResolveIssues(rows)));
                }
            }
            
            return result;
        }
        
        private void ResolveIssues(CoreRow[] rows)
        {
            // Only the first row is resolved, matching the single-row case in which this menu item
            // is offered.
            var row = rows[0];
            var obj = row.ToObject<TEntity>();
            obj.Problem.Resolved = DateTime.Now;
            using (new WaitCursor())
            {
                Client.Save(obj, "Resolving Issues", (o, e) =>
                {
                    // The save callback is moved onto the UI thread before it shows a message box
                    // or touches the grid.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (e != null)
                            MessageBox.Show(e.Message, "Resolving Issues");
                        else
                            _parent.UpdateRow<TEntity, DateTime>(row, x => x.Problem.Resolved, obj.Problem.Resolved);
                    });
                });
            }
        }

        private void AddIssue(CoreRow[] rows)
        {
            var objs = rows.ToArray<TEntity>();
            var issue = "";
            // Cancelling the prompt or entering only whitespace saves nothing.
            if (TextEdit.Execute("Enter new issue: ", ref issue) && !issue.IsNullOrWhiteSpace())
            {
                foreach (var obj in objs)
                {
                    obj.Problem.Notes = obj.Problem.Notes.Concatenate(issue);
                }
                SaveIssues(rows, objs);
            }
        }

        private void EditIssues(CoreRow[] rows)
        {
            var objs = rows.ToArray<TEntity>();
             var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicItemsListGrid<>), objs.First().Problem.GetType());
             var records = objs.ToArray(x => x.Problem);
             // The grid edits the Problem records of all selected entities together; when it
             // returns false, nothing is saved.
             if (!grid.EditItems(records))
                 return;
 
             using (new WaitCursor())
             {
                 SaveIssues(rows, objs);
             }
        }

        /// <summary>
        /// Saves the records in one batch; once the server answers, their rows are updated, or the
        /// error is shown.
        /// </summary>
        private void SaveIssues(CoreRow[] rows, TEntity[] objs)
        {
            Client.Save(objs, "Saving Issues", (o,e) =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (e != null)
                        MessageBox.Show(e.Message, "Saving Issues");
                    else
                        _parent.UpdateRows(rows, objs, true);
                });
            });
        }
    }
