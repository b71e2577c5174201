/*
 * Row model pairing a job requisition item link with read-only required and issued totals, an
 * editable quantity and a cost.
 */
using Selnoto.Classes;

using ObmeLor.Core;


namespace PrivaTor.Panels.PickingLists
{
    public class JobJRISummary: BaseObject
    {
        private JobRequisitionItemLink? _jRI;
        /// <summary>
        /// Reload sets JRI.ID straight after constructing a summary, so it relies on this getter
        /// returning an instance.
        /// </summary>
        public JobRequisitionItemLink JRI { get => InitializeField(ref _jRI);  }

        [DoubleEditor(Editable=Editable.ReadOnly)]
        public double Required { get; set; } = 0;

        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Issued { get; set; } = 0;

        [DoubleEditor]
        public double Quantity { get; set; } = 0;

        [CurrencyEditor]
        public double Cost { get; set; } = 0;
    }
}
