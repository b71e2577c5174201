/*
 * Holds the grid's feature switches and raises OnChanged when one changes. A setter only notifies
 * when its stored value really changes. Between BeginUpdate and EndUpdate, notifications are held
 * back and merged into one when the outermost EndUpdate runs. Several getters combine flags:
 * ReadOnly masks add, edit, delete and direct edit, EditRows implies ViewRows, and ReorderRows
 * needs EditRows.
 */
using System;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridOptions
    {
        public event Action OnChanged;

        /// <summary>
        /// Counts nested BeginUpdate calls. At zero, changes notify immediately.
        /// </summary>
        private int _enabled = 0;
        /// <summary>
        /// Setting false calls BeginUpdate and setting true calls EndUpdate, so each false must be
        /// matched by a true before notifications resume.
        /// </summary>
        public bool Enabled {
            get => _enabled == 0;
            set
            {
                if (value) EndUpdate();
                else
                    BeginUpdate();
            }
        }

        /// <summary>
        /// Resets every listed switch inside one update, so listeners get at most one OnChanged,
        /// and none if nothing differed.
        /// </summary>
        public DynamicGridOptions Clear()
        {
            
            BeginUpdate();

            AddRows = false;
            EditRows = false;
            DeleteRows = false;
            FilterRows = false;
            SelectColumns = false;
            ExportData = false;
            ImportData = false;
            MultiSelect = false;
            DragSource = false;
            DragTarget = false;
            DragTargetHint = false;
            ReorderRows = false;
            DirectEdit = false;
            ShowHelp = false;
            Print = false;
            RecordCount = false;
            HideDatabaseFilters = false;
            HideDirectEditButton = false;
            PageSize = 0;
            NonModalEditorHost = null;
            ReadOnly = false;

            return EndUpdate();
        }

        public DynamicGridOptions BeginUpdate()
        {
            _enabled++;
            return this;
        }

        /// <summary>
        /// Records that a change happened while notifications were held back.
        /// </summary>
        private bool _changed = false;

        /// <summary>
        /// Fires OnChanged only when no update is open; otherwise it marks the change as pending.
        /// </summary>
        private DynamicGridOptions Changed()
        {
            if (_enabled == 0)
            {
                _changed = false;
                OnChanged?.Invoke();
            }
            else
                _changed = true;
            return this;
        }
        
        /// <summary>
        /// Example: Begin, Begin, set AddRows, End leaves the counter at 1 and the change pending.
        /// The second End brings it to 0 and fires once.
        /// </summary>
        public DynamicGridOptions EndUpdate()
        {
            _enabled--;
            if (_changed)
            {
                Changed();
            }
            return this;
        }
        
        private bool _addRows = false;
        /// <summary>
        /// The getter reports false under ReadOnly but keeps the stored value, so clearing ReadOnly
        /// restores it.
        /// </summary>
        public bool AddRows
        {
            get => _addRows && !ReadOnly;
            set
            {
                // The comparison uses the raw field rather than the getter, so setting true while
                // ReadOnly still stores the value and notifies.
                if (_addRows != value)
                {
                    _addRows = value;
                    Changed();
                }
            }
        }

        private bool _viewRows = false;
        public bool ViewRows
        {
            // True if set directly or if EditRows is true. With ReadOnly on, only the direct flag
            // counts.
            get => _viewRows || EditRows;
            set
            {
                if (_viewRows != value)
                {
                    _viewRows = value;
                    Changed();
                }
            }
        }

        private bool _editRows = false;
        public bool EditRows
        {
            // Masked by ReadOnly, which in turn turns off ViewRows (unless set directly) and
            // ReorderRows.
            get => _editRows && !ReadOnly;
            set
            {
                if (_editRows != value)
                {
                    _editRows = value;
                    Changed();
                }
            }
        }

        private bool _deleteRows = false;
        public bool DeleteRows
        {
            // Masked by ReadOnly; the stored value is kept underneath.
            get => _deleteRows && !ReadOnly;
            set
            {
                if (_deleteRows != value)
                {
                    _deleteRows = value;
                    Changed();
                }
            }
        }

        private bool _filterRows = false;
        public bool FilterRows
        {
            get => _filterRows;
            set
            {
                if (_filterRows != value)
                {
                    _filterRows = value;
                    Changed();
                }
            }
        }

        private bool _selectColumns = false;
        public bool SelectColumns
        {
            get => _selectColumns;
            set
            {
                if (_selectColumns != value)
                {
                    _selectColumns = value;
                    Changed();
                }
            }
        }

        private bool _exportData = false;
        public bool ExportData
        {
            get => _exportData;
            set
            {
                if (_exportData != value)
                {
                    _exportData = value;
                    Changed();
                }
            }
        }

        private bool _importData = false;
        public bool ImportData
        {
            get => _importData;
            set
            {
                if (_importData != value)
                {
                    _importData = value;
                    Changed();
                }
            }
        }

        private bool _multiSelect = false;
        public bool MultiSelect
        {
            get => _multiSelect;
            set
            {
                if (_multiSelect != value)
                {
                    _multiSelect = value;
                    Changed();
                }
            }
        }

        private bool _dragSource = false;
        public bool DragSource
        {
            get => _dragSource;
            set
            {
                if (_dragSource != value)
                {
                    _dragSource = value;
                    Changed();
                }
            }
        }

        private bool _dragTarget = false;
        public bool DragTarget
        {
            get => _dragTarget;
            set
            {
                if (_dragTarget != value)
                {
                    _dragTarget = value;
                    Changed();
                }
            }
        }

        private bool _dragTargetHint = false;
        public bool DragTargetHint
        {
            get => _dragTargetHint;
            set
            {
                if (_dragTargetHint != value)
                {
                    _dragTargetHint = value;
                    Changed();
                }
            }            
        }

        private bool _reorderRows = false;
        public bool ReorderRows
        {
            // Requires EditRows, so it is also false whenever ReadOnly is on.
            get => _reorderRows && EditRows;
            set
            {
                if (_reorderRows != value)
                {
                    _reorderRows = value;
                    Changed();
                }
            }
        }

        private bool _directEdit = false;
        /// <summary>
        /// Allow for direct editing of the grid
        /// </summary>
        public bool DirectEdit
        {
            // Masked by ReadOnly like the other editing switches.
            get => _directEdit && !ReadOnly;
            set
            {
                if (_directEdit != value)
                {
                    _directEdit = value;
                    Changed();
                }
            }
        }
        
        private bool _showHelp = false;
        public bool ShowHelp
        {
            get => _showHelp;
            set
            {
                if (_showHelp != value)
                {
                    _showHelp = value;
                    Changed();
                }
            }
        }
        
        private bool _print = false;
        public bool Print
        {
            get => _print;
            set
            {
                if (_print != value)
                {
                    _print = value;
                    Changed();
                }
            }
        }

        private bool _recordCount = false;
        public bool RecordCount
        {
            get => _recordCount;
            set
            {
                if (_recordCount != value)
                {
                    _recordCount = value;
                    Changed();
                }
            }
        }

        private bool _hideDatabaseFilters = false;
        public bool HideDatabaseFilters
        {
            get => _hideDatabaseFilters;
            set
            {
                if (_hideDatabaseFilters != value)
                {
                    _hideDatabaseFilters = value;
                    Changed();
                }
            }
        }

        private bool _hideDirectEditButton = false;
        public bool HideDirectEditButton
        {
            get => _hideDirectEditButton;
            set
            {
                if (_hideDirectEditButton != value)
                {
                    _hideDirectEditButton = value;
                    Changed();
                }
            }
        }

        private ISubPanelHost _nonModalEditorHost = null;
        public ISubPanelHost NonModalEditorHost
        {
            get => _nonModalEditorHost;
            set
            {
                // Compares references, so assigning the same host again raises no notification.
                if (_nonModalEditorHost != value)
                {
                    _nonModalEditorHost = value;
                    Changed();
                }
            }
        }

        private int _pageSize = 0;
        public int PageSize
        {
            get => _pageSize;
            set
            {
                if (_pageSize != value)
                {
                    _pageSize = value;
                    Changed();
                }
            }
        }

        /// <summary>
        /// Assigning this field directly skips OnChanged; only the property setter notifies.
        /// </summary>
        public bool _readOnly = false;
        /// <summary>
        /// One change here alters several getters at once, but raises a single notification.
        /// </summary>
        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                if (_readOnly != value)
                {
                    _readOnly = value;
                    Changed();
                }
            }
        }
    }
}
