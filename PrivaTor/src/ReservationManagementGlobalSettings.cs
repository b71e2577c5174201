/*
 * Holds global reservation settings: a default product style link, two due-date thresholds in days
 * and a flag for treatment purchase orders, shown in EditorSequence order.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    public class ReservationManagementGlobalSettings : BaseObject, IGlobalConfigurationSettings, IConfigurationSettings
    {
        private Selnoto.Classes.ProductStyleLink _productStyle;


        [EditorSequence(1)]
        [Caption("Default Product Style", IncludePath = false)]
        public Selnoto.Classes.ProductStyleLink ProductStyle
        {
            // Having no setter, the link cannot be replaced; each read goes through
            // InitializeField.
            get => InitializeField(ref _productStyle);
        }


        /// <summary>
        /// Defaults to 7 days, against 2 for DueDateWarning.
        /// </summary>
        [EditorSequence(2)]
        [Caption("Due Date Alert (Days)")]
        public int DueDateAlert { get; set; } = 7;

        [EditorSequence(3)]
        [Caption("Due Date Warning (Days)")]
        public int DueDateWarning { get; set; } = 2;

        [CommentAttribute("Automatically issue purchase orders raised for treatment")]
        [EditorSequence(4)]
        [CheckBoxEditor]
        public bool AutoIssueTreatmentPOs { get; set; }

    }
}
