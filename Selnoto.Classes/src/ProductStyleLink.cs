/*
 * Reference to a ProductStyle that carries its ID, code, description, image and group. It
 * implements IProductStyle like ProductStyle itself, so code written against that interface
 * accepts either the full style or this link. The ID is chosen through a code popup over
 * ProductStyle records. ID, Code and Group are marked RequiredColumn, while Description and Image
 * are not. Every setter compares against the stored value first and only stores and notifies on a
 * real change.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class ProductStyleLink : EntityLink<ProductStyle>, IProductStyle
    {
        /// <summary>
        /// The popup lets a user pick the style by its code. RequiredColumn flags ID as a column
        /// that is always required with the link.
        /// </summary>
        [CodePopupEditor(typeof(ProductStyle))]
        [RequiredColumn]
        public override Guid ID
        {
            get => GetValue<Guid>(ref this._id);
            set
            {
                if (this._id == value)
                    return;
                dynamic before = ID;
                SetValue(ref this._id, value);
                dynamic after = ID;
                OnPropertyChanged(nameof(ID), before, after);
            }
        }
        private Guid _id;

        /// <summary>
        /// Hidden and not editable, yet marked RequiredColumn like ID.
        /// </summary>
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [RequiredColumn]
        public string Code
        {
            get => GetValue<string>(ref this._code);
            set
            {
                if (string.Equals(this._code, value, StringComparison.Ordinal))
                    return;
                dynamic before = Code;
                SetValue(ref this._code, value);
                dynamic after = Code;
                OnPropertyChanged(nameof(Code), before, after);
            }
        }
        private string _code;

        /// <summary>
        /// Visible, but with its editor set to Editable.Hidden.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Visible, Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue<string>(ref this._description);
            set
            {
                if (string.Equals(this._description, value, StringComparison.Ordinal))
                    return;
                dynamic before = Description;
                SetValue(ref this._description, value);
                dynamic after = Description;
                OnPropertyChanged(nameof(Description), before, after);
            }
        }
        private string _description;

        /// <summary>
        /// Has no editor attribute, unlike the other properties of the link.
        /// </summary>
        public ImageDocumentLink Image
        {
            get => GetValue<ImageDocumentLink>(ref _image);
            set
            {
                if (Equals(_image, value))
                    return;
                var before = Image;
                SetValue(ref _image, value);
                OnPropertyChanged(nameof(Image), before, Image);
            }
        }
        private ImageDocumentLink _image = default!;
        /// <summary>
        /// Group is the only nested link on this class flagged RequiredColumn.
        /// </summary>
        [RequiredColumn]
        public ProductStyleGroupLink Group
        {
            get => GetValue<ProductStyleGroupLink>(ref _group);
            set
            {
                // Link equality decides whether a notification is raised for Group.
                if (Equals(_group, value))
                    return;
                var before = Group;
                SetValue(ref _group, value);
                OnPropertyChanged(nameof(Group), before, Group);
            }
        }
        private ProductStyleGroupLink _group = default!;
    }
}
