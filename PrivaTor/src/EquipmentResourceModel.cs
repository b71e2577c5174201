/*
 * Wraps an Equipment row together with an image and its activities. Code is read once from the row
 * when the object is built, while Image can be replaced later.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using ObmeLor.Clients;
using Selnoto.Classes;

namespace PrivaTor
{
    public class EquipmentResourceModel : Model<EquipmentResourceModel, Equipment>
    {
        public string Code { get; }
        public ImageSource Image { get; set; }
        public EquipmentActivity[] Activities { get; private set; }

        public EquipmentResourceModel(CoreRow row, ImageSource image, EquipmentActivity[] activities)
            : base(row)
        {
            Activities = activities;
            Code = Get(x => x.Code);
            Image = image;
        }

        /// <summary>
        /// These are the columns the row should carry, and Code must be among them because the
        /// constructor reads it.
        /// </summary>
        public override Columns<Equipment> GetColumns()
        {
            return ObmeLor.Core.Columns.None<Equipment>()
                .Add(c => c.ID)
                .Add(c => c.Code)
                .Add(c => c.Group.ID);
        }
    }
}
