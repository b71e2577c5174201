/*
 * Defines the link that other records use to point at a stock location. Besides the location's ID,
 * it carries copies of its area, code, description, job and active flag, and it implements
 * IStockLocation just as StockLocation does. Each setter uses the same skip-if-equal check and
 * old/new change notification as the entity.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class StockLocationLink : EntityLink<StockLocation>, IStockLocation
    {
        private StockAreaLink _area;
        private Guid _id;
        private string _code;
        private string _description;
        private JobLink _job;
        private bool _active;

        /// <summary>
        /// Area carries no editor attribute, unlike the ID, Code, Description and Active members
        /// below.
        /// </summary>
        public StockAreaLink Area
        {
            get => GetValue<StockAreaLink>(ref _area);
            set { var obj = this; if (object.Equals(_area, value)) return; var was = obj.Area; SetValue<StockAreaLink>(ref _area, value); var now = obj.Area; OnPropertyChanged("Area", was, now); }
        }

        /// <summary>
        /// ID is the member picked by the user, through a code popup over StockLocation. Code is
        /// protected and hidden, and Description is protected.
        /// </summary>
        [CodePopupEditor(typeof(StockLocation))]
        public override Guid ID
        {
            get { return GetValue<Guid>(ref _id); }
            set { if (_id == value) return; var was = ID; SetValue<Guid>(ref _id, value); var now = ID; OnPropertyChanged("ID", was, now); }
        }

        [CodeEditor(Editable=Editable.Protected, Visible=Visible.None)]
        public string Code
        {
            get { return GetValue<string>(ref _code); }
            set { if (string.Equals(_code, value, StringComparison.Ordinal)) return; var was = Code; SetValue<string>(ref _code, value); var now = Code; OnPropertyChanged("Code", was, now); }
        }

        [TextBoxEditor(Editable = Editable.Protected)]
        public string Description
        {
            get { return GetValue<string>(ref _description); }
            set { if (string.Equals(_description, value, StringComparison.Ordinal)) return; var was = Description; SetValue<string>(ref _description, value); var now = Description; OnPropertyChanged("Description", was, now); }
        }

        public JobLink Job
        {
            get => GetValue<JobLink>(ref _job);
            set { if (object.Equals(_job, value)) return; var was = Job; SetValue<JobLink>(ref _job, value); var now = Job; OnPropertyChanged("Job", was, now); }
        }

        /// <summary>
        /// Active is carried on the link but hidden from editors by NullEditor. The default
        /// location lookup offers only locations whose Active is true.
        /// </summary>
        [NullEditor]
        public bool Active
        {
            get => GetValue<bool>(ref _active);
            set { if (_active == value) return; var was = Active; SetValue<bool>(ref _active, value); var now = Active; OnPropertyChanged("Active", was, now); }
        }
    }
}
