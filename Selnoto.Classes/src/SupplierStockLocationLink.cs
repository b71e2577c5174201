/*
 * Defines a second, narrower link to stock locations. It carries only the ID, code and
 * description, without the area, job or active copies that StockLocationLink holds, and it does
 * not implement IStockLocation.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SupplierStockLocationLink : EntityLink<StockLocation>
    {
        private Guid _id;
        private string _code;
        private string _description;

        /// <summary>
        /// As in StockLocationLink, ID is chosen through a code popup over StockLocation, while
        /// Code is protected and hidden and Description is protected.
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
            // Writes are skipped only when ordinally equal, so a change only in letter case still
            // raises a change with the old and new codes.
            set { var obj = this; if (string.Equals(_code, value, StringComparison.Ordinal)) return; var was = obj.Code; SetValue<string>(ref _code, value); var now = obj.Code; OnPropertyChanged("Code", was, now); }
        }

        [TextBoxEditor(Editable = Editable.Protected)]
        public string Description
        {
            get { return GetValue<string>(ref _description); }
            set { var obj = this; if (string.Equals(_description, value, StringComparison.Ordinal)) return; var was = obj.Description; SetValue<string>(ref _description, value); var now = obj.Description; OnPropertyChanged("Description", was, now); }
        }
    }
}
