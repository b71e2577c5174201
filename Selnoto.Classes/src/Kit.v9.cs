/*
 * Gives other entities a typed reference to a Kit, carrying its ID, Code and Description as
 * change-tracked properties. It also defines the Kit lookup, which shows those three columns
 * ordered by Code. Values move in and out only through the base-class GetValue and SetValue
 * helpers.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KitLink : EntityLink<Kit>, IKit, IEntity
    {
        Guid _id;
        string _code;
        string _description;

        [CodePopupEditor(typeof(Kit))]
        public override Guid ID
        {
            get { return GetValue<Guid>(typeof(Guid), ref _id, nameof(ID)); }
            set
            {
                if (_id == value) return;
                // The old and new values are read back through the getter around SetValue, so
                // OnPropertyChanged reports what the base class stores rather than the raw
                // argument. An equal value returns early with no notification.
                var old = ID;
                SetValue<Guid>(typeof(Guid), ref _id, nameof(ID), value);
                var @new = ID;
                OnPropertyChanged(nameof(ID), old, @new);
            }
        }

        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue<string>(typeof(string), ref _code, nameof(Code)); }
            set
            {
                // The comparison is ordinal, so it is case-sensitive: changing "ab" to "AB" still
                // raises a change.
                if (String.Equals(_code, value, StringComparison.Ordinal)) return;
                var old = Code;
                SetValue<string>(typeof(string), ref _code, nameof(Code), value);
                var @new = Code;
                OnPropertyChanged(nameof(Code), old, @new);
            }
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _description, nameof(Description)); }
            set
            {
                if (String.Equals(_description, value, StringComparison.Ordinal)) return;
                var old = Description;
                SetValue<string>(typeof(string), ref _description, nameof(Description), value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }
    }

    public class KitLookups : EntityLookup<Kit>
    {
        public override Columns<Kit> DefineColumns()
            => Columns.None<Kit>().Add(_x => _x.ID, _x => _x.Code, _x => _x.Description);

        public override Filter<Kit> DefineFilter() => null;

        public override SortOrder<Kit> DefineSortOrder() => new SortOrder<Kit>(_x => _x.Code);
    }

}
