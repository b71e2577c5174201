/*
 * Stores a delivery type whose only field is Description, shown as a text box first in the editor.
 * The setter compares ordinally, so a case-only edit still counts as a change and raises
 * OnPropertyChanged.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryType : Entity, IPersistent, IRemotable, IDeliveryType, ILicense<LogisticsLicense>, IExportable, IImportable
    {
        private string _description;

        [EditorSequence(1)]
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _description, "Description"); }
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue<string>(typeof(string), ref _description, "Description", value);
                var @new = Description;
                OnPropertyChanged("Description", old, @new);
            }
        }
    }
}
