/*
 * Extension helpers on Editable that test whether a value allows editing or showing, plus Combine,
 * which merges two settings.
 */
namespace ObmeLor.Core
{
    public static class EditableUtils
    {
        public static bool IsEditable(this Editable editable) =>
            editable is Editable.Enabled or Editable.DisabledOnDirectEdit;

        public static bool IsDirectEditable(this Editable editable) => editable is Editable.Enabled;

        public static bool ColumnVisible(this Editable editable) => editable is not Editable.Hidden;

        public static bool EditorVisible(this Editable editable) => editable is not Editable.Hidden;

        /// <summary>
        /// Keeps the more restrictive of the two settings in the order Enabled,
        /// DisabledOnDirectEdit, Disabled, Hidden. For example, Disabled combined with
        /// DisabledOnDirectEdit stays Disabled, and Enabled combined with anything yields the other
        /// value. Any left-hand value not listed, such as Hidden, is returned unchanged.
        /// </summary>
        public static Editable Combine(this Editable editable, Editable other)
        {
            switch (editable)
            {

                case Editable.Enabled:
                    return other;
                case Editable.DisabledOnDirectEdit:
                    if (other is Editable.Disabled or Editable.Hidden)
                        return other;
                    else
                        return editable;
                case Editable.Disabled:
                    if (other is Editable.Hidden)
                        return other;
                    else
                        return editable;
                default:
                    return editable;
            }
        }

    }
}
