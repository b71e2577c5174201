/*
 * Provides a Notes page for the dynamic editor when it edits a Kanban item. Load shows the item's
 * existing notes. Cancel rebinds the list to the first item the editor grid holds. BeforeSave
 * appends the text typed in NewNote as one new stamped note.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for KanbanNotes.xaml
    /// </summary>
    public partial class KanbanNotes : UserControl, IDynamicEditorPage
    {
        private bool _readOnly;

        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
            set
            {
                // Only a real change touches the control, and making the page read-only disables
                // the notes list.
                if (_readOnly != value)
                {
                    _readOnly = value;
                    NotesList.IsEnabled = !_readOnly;
                }
            }
        }

        public bool Visible => true;
        /// <summary>
        /// This defaults to int.MinValue and can be changed by the host.
        /// </summary>
        public int Order { get; set; } = int.MinValue;

        private readonly string UserID = "";

        public KanbanNotes(string userid)
        {
            UserID = userid;
            InitializeComponent();
        }

        public string AdditionalNote => NewNote.Text;

        public DynamicEditorGrid EditorGrid { get; set; }
        public PageType PageType => PageType.Fields;
        public bool Ready { get; set; }

        public void Load(object item, Func<Type, CoreTable> PageDataHandler)
        {
            // The item must be a Kanban, or the cast throws; the list binds directly to its Notes
            // array.
            NotesList.ItemsSource = ((Kanban)item).Notes;
            Ready = true;
        }

        public void Cancel()
        {
            // When cancelling an edit, we want to revert the list back to the "saved" values
            NotesList.ItemsSource = ((Kanban)((IDynamicEditorHost)EditorGrid).GetItems().First())
                .Notes;
        }

        public void BeforeSave(object item)
        {
            // Empty or whitespace-only text adds nothing. Otherwise the notes are copied into a
            // list and the new entry is added at the end. A new array then replaces Notes on the
            // item.
            if (!String.IsNullOrWhiteSpace(AdditionalNote))
            {
                Kanban kan = (Kanban)item;
                var list = kan.Notes.ToList();
                // Each entry is the local time as year-month-day hour:minute:second, then the user
                // id given to the constructor, a colon and the typed text.
                list.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {UserID}: {AdditionalNote}");
                kan.Notes = list.ToArray();
            }
        }

        public string Caption() => "Notes";

        public void AfterSave(object item)
        {

        }

        public Size MinimumSize()
        {
            return new Size(400, 600);
        }

        public event EventHandler OnChanged;
        public void DoChanged() => OnChanged?.Invoke(this, EventArgs.Empty);
    }
}
