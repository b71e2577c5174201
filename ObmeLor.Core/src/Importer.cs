/*
 * Persisted entity holding string, Guid, bool and int values. Every property setter returns early
 * when the new value equals the stored one. Otherwise it stores the value and raises
 * OnPropertyChanged with the old and new values read back through the getter. The constructor
 * applies its defaults through these same setters.
 */
using System;

namespace ObmeLor.Core
{
    public class Importer : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private string? _description;
        private string? _entityName;
        private Guid _entityID;
        private string? _importerDescription;
        private string? _fileName;
        private string? _definition;
        private bool _hasHeader;
        private int _headerRows;
        private string? _columnWidths;
        private string? _script;
        private string? _settings;

        /// <summary>
        /// These defaults match BaseImporter's HasHeader true and HeaderRow 1. Because they go
        /// through the setters, both raise change notifications, from false and from 0.
        /// </summary>
        public Importer()
        {
            HasHeader = true;
            HeaderRows = 1;
        }
        
        /// <summary>
        /// Description is the only property with TextBoxEditor; each of the other properties
        /// carries NullEditor.
        /// </summary>
        [TextBoxEditor]
        public string? Description 
        {
            get { return _description; }
            set
            {
                // Ordinal comparison treats "abc" to "ABC" as a change, while null to null is not
                // one.
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var oldvalue = Description;
                _description = value;
                var newvalue = Description;
                OnPropertyChanged("Description", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public string? EntityName
        {
            get { return _entityName; }
            set
            {
                if (string.Equals(_entityName, value, StringComparison.Ordinal)) return;
                var oldvalue = EntityName;
                _entityName = value;
                var newvalue = EntityName;
                OnPropertyChanged("EntityName", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public Guid EntityID
        {
            get { return _entityID; }
            set
            {
                // Guids are compared by value, so assigning the same Guid again raises nothing.
                if (_entityID == value) return;
                var oldvalue = EntityID;
                _entityID = value;
                var newvalue = EntityID;
                OnPropertyChanged("EntityID", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public string? ImporterDescription
        {
            get { return _importerDescription; }
            set
            {
                if (string.Equals(_importerDescription, value, StringComparison.Ordinal)) return;
                var oldvalue = ImporterDescription;
                _importerDescription = value;
                var newvalue = ImporterDescription;
                OnPropertyChanged("ImporterDescription", oldvalue, newvalue);
            }
        }
        [NullEditor]
        public string? FileName
        {
            get { return _fileName; }
            set
            {
                if (string.Equals(_fileName, value, StringComparison.Ordinal)) return;
                var oldvalue = FileName;
                _fileName = value;
                var newvalue = FileName;
                OnPropertyChanged("FileName", oldvalue, newvalue);
            }
        }
        
        [NullEditor]
        public string? Definition
        {
            get { return _definition; }
            set
            {
                if (string.Equals(_definition, value, StringComparison.Ordinal)) return;
                var oldvalue = Definition;
                _definition = value;
                var newvalue = Definition;
                OnPropertyChanged("Definition", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public bool HasHeader
        {
            get { return _hasHeader; }
            set
            {
                // Setting the current bool again raises no notification.
                if (_hasHeader == value) return;
                var oldvalue = HasHeader;
                _hasHeader = value;
                var newvalue = HasHeader;
                OnPropertyChanged("HasHeader", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public int HeaderRows
        {
            get { return _headerRows; }
            set
            {
                // Setting the same count again raises no notification.
                if (_headerRows == value) return;
                var oldvalue = HeaderRows;
                _headerRows = value;
                var newvalue = HeaderRows;
                OnPropertyChanged("HeaderRows", oldvalue, newvalue);
            }
        }
        
        /// <summary>
        /// Held as a single string, while FixedWidthImporter.ColumnWidths is an int array.
        /// </summary>
        [NullEditor]
        public string? ColumnWidths
        {
            get { return _columnWidths; }
            set
            {
                if (string.Equals(_columnWidths, value, StringComparison.Ordinal)) return;
                var oldvalue = ColumnWidths;
                _columnWidths = value;
                var newvalue = ColumnWidths;
                OnPropertyChanged("ColumnWidths", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public string? Script
        {
            get { return _script; }
            set
            {
                // Uses the same ordinal early return as the other string properties.
                if (string.Equals(_script, value, StringComparison.Ordinal)) return;
                var oldvalue = Script;
                _script = value;
                var newvalue = Script;
                OnPropertyChanged("Script", oldvalue, newvalue);
            }
        }

        [NullEditor]
        public string? Settings
        {
            get { return _settings; }
            set
            {
                // An unchanged value skips both the store and the notification.
                if (string.Equals(_settings, value, StringComparison.Ordinal)) return;
                var oldvalue = Settings;
                _settings = value;
                var newvalue = Settings;
                OnPropertyChanged("Settings", oldvalue, newvalue);
            }
        }
    }
}
