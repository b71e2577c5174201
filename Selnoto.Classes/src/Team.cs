/*
 * Defines a team record that holds a code and a name, a link type that refers to one team, and a
 * lookup that lists teams. Team and TeamLink keep their values in private fields and pass each
 * field by ref to the base GetValue and SetValue members. The lookup lists ID, Code and Name and
 * sorts them by Code.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    public class Team : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IExportable, IImportable
    {
        private String fCode;
        private String fName;

        [UniqueCodeEditor]
        public String Code
        {
            get => GetValue(ref fCode);
            set => SetValue(ref fCode, value);
        }

        [TextBoxEditor()]
        public String Name
        {
            get => GetValue(ref fName);
            set => SetValue(ref fName, value);
        }

        public override string ToString()
        {
            // Returns Name unchanged, so a team without a name gives null.
            return Name;
        }
    }

    /// <summary>
    /// Holds the Guid of the referenced team in its ID, together with that team's Code and Name.
    /// </summary>
    public class TeamLink : EntityLink<Team>
    {
        private Guid fID;
        private String fCode;
        private String fName;

        [LookupEditor(typeof(Team))]
        public override Guid ID { get => GetValue(ref fID); set => SetValue(ref fID, value); }

        [CodeEditor(Visible = Visible.None, Editable = Editable.Auto)]
        public String Code
        {
            get => GetValue(ref fCode);
            set => SetValue(ref fCode, value);
        }

        [TextBoxEditor(Editable = Editable.Auto)]
        public String Name
        {
            get => GetValue(ref fName);
            set => SetValue(ref fName, value);
        }
    }

    public class TeamLookups : EntityLookup<Team>
    {
        public override Columns<Team> DefineColumns()
        {
            return Columns.None<Team>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Name);
        }

        public override Filter<Team> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Team> DefineSortOrder()
        {
            // Teams are listed by Code, from lowest to highest, even though ToString shows only
            // Name.
            return new SortOrder<Team>(x => x.Code, SortDirection.Ascending);
        }

    }
}
