using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// A saved assignment shortcut of the daily report, kept in the user's screen settings; the
    /// grid that manages them shows the title and the names.
    /// </summary>
    public class AssignmentFavourite : BaseObject, IAssignmentFavourite
    {
        [EditorSequence(1)]
        [TextBoxEditor]
        public String Title { get; set; } = "";

        [NullEditor]
        public Guid JobID { get; set; }

        [EditorSequence(2)]
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String JobNumber { get; set; } = "";

        [NullEditor]
        public Guid ITPID { get; set; }

        [EditorSequence(3)]
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String ITPCode { get; set; } = "";

        [NullEditor]
        public Guid ActivityID { get; set; }

        [NullEditor]
        public string ActivityColor { get; set; } = "";

        [EditorSequence(4)]
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String ActivityName { get; set; } = "";
    }
}
