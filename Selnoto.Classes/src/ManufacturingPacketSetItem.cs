/*
 * Defines a packet set item and the link that ties it to its parent set. Each item belongs to one
 * set through that link, which is marked to cascade on delete. In the editor, the item's template
 * group is chosen first and its template second. The template lookup reads the item's group to
 * narrow the choices. Every property keeps its value in a private field and reads and writes it
 * through the Entity base's GetValue and SetValue.
 */
using System;
using System.Linq;

using ObmeLor;
using ObmeLor.Core;

using System.Text.RegularExpressions;

namespace Selnoto.Classes
{
    [Caption("Packet Set Items"), EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
    public class ManufacturingPacketSetItem : Entity, IRemotable, IPersistent, ISequenceable, IOneToMany<ManufacturingPacketSet>, ILicense<ManufacturingLicense>
    {
        public ManufacturingPacketSetItem()
        {
            // New items default to one unit and one barcode rather than zero.
            BarcodeQty = 1;
            Quantity = 1;
        }

        private ManufacturingPacketSetLink fSet;

        /// <summary>
        /// The editor hides the parent set. The relationship is declared with DeleteAction.Cascade.
        /// </summary>
        [
            NullEditor,
                EntityRelationship(DeleteAction.Cascade)
        ]
        public ManufacturingPacketSetLink Set
        {
            get { return GetValue(ref fSet); }
            set { SetValue(ref fSet, value); }
        }

        private ManufacturingTemplateGroupLink fTemplateGroup;

        [EditorSequence(1)]
        public ManufacturingTemplateGroupLink TemplateGroup
        {
            get { return GetValue(ref fTemplateGroup); }
            set { SetValue(ref fTemplateGroup, value); }
        }

        private ManufacturingTemplateLink fManufacturingTemplate;

        /// <summary>
        /// Narrows the templates offered for ManufacturingTemplate to active ones, and to the
        /// item's own group where that can be decided.
        /// </summary>
        private class TemplateLookup : LookupDefinitionGenerator<ManufacturingTemplate, ManufacturingPacketSetItem>
        {
            public override Filter<ManufacturingTemplate> DefineFilter(ManufacturingPacketSetItem[] items)
            {
                var result = Filter<ManufacturingTemplate>.Where(x => x.Active).IsEqualTo(true);
                // The group filter applies only when exactly one item is being edited. With
                // several items the groups may differ, so only the Active filter remains. For
                // example, two items in groups A and B both see every active template.
                if (items.Length == 1)
                {
                    result = result.And(x => x.Group.ID).IsEqualTo(items.First().TemplateGroup.ID);
                }

                return result;
            }

            /// <summary>
            /// Declares TemplateGroup.ID as the item column DefineFilter reads, so that it is
            /// loaded before the filter is built.
            /// </summary>
            public override Columns<ManufacturingPacketSetItem> DefineFilterColumns()
            {
                return Columns.None<ManufacturingPacketSetItem>().Add(x => x.TemplateGroup.ID);
            }
        }

        /// <summary>
        /// EditorSequence 2 places this after TemplateGroup (1), so the group is chosen before the
        /// lookup filters by it.
        /// </summary>
        [EditorSequence(2), LookupDefinition(typeof(TemplateLookup))]
        public ManufacturingTemplateLink ManufacturingTemplate
        {
            get { return GetValue(ref fManufacturingTemplate); }
            set { SetValue(ref fManufacturingTemplate, value); }
        }


        private string fTitle;

        [EditorSequence(3), TextBoxEditor]
        public string Title
        {
            get { return GetValue(ref fTitle); }
            set { SetValue(ref fTitle, value); }
        }

        private int fQuantity;

        [EditorSequence(4), IntegerEditor]
        public int Quantity
        {
            get { return GetValue(ref fQuantity); }
            set { SetValue(ref fQuantity, value); }
        }

        private int fBarcodeQty;

        [EditorSequence(5), IntegerEditor]
        public int BarcodeQty
        {
            get { return GetValue(ref fBarcodeQty); }
            set { SetValue(ref fBarcodeQty, value); }
        }

        private string fWaterMark;

        [EditorSequence(6), TextBoxEditor]
        public string WaterMark
        {
            get { return GetValue(ref fWaterMark); }
            set { SetValue(ref fWaterMark, value); }
        }

        private string fLocation;

        [EditorSequence(7), TextBoxEditor]
        public string Location
        {
            get { return GetValue(ref fLocation); }
            set { SetValue(ref fLocation, value); }
        }

        private long fSequence;

        /// <summary>
        /// Sequence has no editor. It is the value ISequenceable exposes for ordering items.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref fSequence); }
            set { SetValue(ref fSequence, value); }
        }
    }

    /// <summary>
    /// Links an item to a ManufacturingPacketSet by ID and carries the set's Code and Description
    /// for display.
    /// </summary>
    public class ManufacturingPacketSetLink : EntityLink<ManufacturingPacketSet>
    {
        private Guid fID;
        private string fCode;
        private string fDescription;

        [LookupEditor(typeof(ManufacturingPacketSet))]
        public override Guid ID
        {
            // ID overrides the base link property and uses the typed GetValue/SetValue overloads
            // with the property name "ID" passed explicitly.
            get { return base.GetValue<Guid>(typeof(Guid), ref fID, "ID"); }
            set { base.SetValue<Guid>(typeof(Guid), ref fID, "ID", value); }
        }

        /// <summary>
        /// Code is shown by default but cannot be edited from the link.
        /// </summary>
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue(ref fCode); }
            set { SetValue(ref fCode, value); }
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue(ref fDescription); }
            set { SetValue(ref fDescription, value); }
        }
    }
}
