/*
 * Persisted record that ties a unique code to a piece of equipment. It uses the equipment
 * permissions and needs the equipment license.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting needs equipment edit rights rather than a separate delete permission.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Equipment>), CanEdit = typeof(CanEdit<Equipment>), CanDelete = typeof(CanEdit<Equipment>))]
    public class WebSticker : Entity, IRemotable, IPersistent, ILicense<EquipmentLicense>
    {
        private string code;
        private EquipmentLink equipment;

        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue(ref code);
            set => SetValue(ref code, value);
        }

        [EditorSequence(2)]
        public EquipmentLink Equipment
        {
            get => GetValue(ref equipment);
            set => SetValue(ref equipment, value);
        }

        /// <summary>
        /// Displays the sticker by its code alone.
        /// </summary>
        public override string ToString()
        {
            return Code;
        }
    }
}
