/*
 * Defines stored staging records for manufacturing kitting: a named material list with an archive
 * date, a staged packet with title, serial, job, ITP, setout, template and quantity, the
 * components inside a packet, and the ordered stages a packet passes through. Most entities have a
 * matching link type that refers to it by Guid ID, and some links also carry copies of display
 * fields. Every property reads through GetValue and writes through SetValue, and raises
 * OnPropertyChanged with old and new values only when the value differs. A component turns into a
 * ManufacturingPacketComponent for a given packet ID through CreateComponent. Every type except
 * the component link is marked Obsolete.
 */
using System;
using System.ComponentModel;
using ObmeLor.Core;


namespace Selnoto.Classes
{
    /// <summary>
    /// A stored, remotable entity under ManufacturingLicense that holds only a name and an archive
    /// date.
    /// </summary>
    [Obsolete]
    public class StagingMaterialList : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        /// <summary>
        /// This field stores Name.
        /// </summary>
        private string fItemNo;

        /// <summary>
        /// The backing field is called fItemNo, but the key passed to GetValue and SetValue is
        /// "Name", matching the property rather than the field.
        /// </summary>
        public string Name
        {
            get { return GetValue<string>(ref fItemNo, "Name"); }
            // Every setter follows the same order: it skips when the value is unchanged, reads the
            // old value through the getter, stores the new one, then reads it back. The change
            // notice therefore carries the values as GetValue returns them, and setting the same
            // value twice raises no notice.
            set
            {
                // Static String.Equals is an ordinal compare that treats two nulls as equal, so
                // assigning null over null raises nothing, while null against "" counts as a
                // change and raises a notice.
                if (!String.Equals(fItemNo, value))
                {
                    var _oldValue = Name;
                    SetValue(ref fItemNo, "Name", value);
                    OnPropertyChanged("Name", _oldValue, Name);
                }
            }
        }

        private DateTime fArchived;
        /// <summary>
        /// Archived is a plain DateTime rather than a nullable one, so it always holds some value
        /// and cannot be cleared to null.
        /// </summary>
        public DateTime Archived
        {
            get { return GetValue<DateTime>(ref fArchived, "Archived"); }
            set
            {
                // DateTime.Equals compares ticks only and ignores Kind, so a new value that
                // differs from the stored one only in Kind is treated as unchanged and raises no
                // notice.
                if (!DateTime.Equals(fArchived, value))
                {
                    var _oldValue = Archived;
                    SetValue(ref fArchived, "Archived", value);
                    OnPropertyChanged("Archived", _oldValue, Archived);
                }
            }
        }


        /// <summary>
        /// The constructor writes the backing fields directly rather than going through the
        /// setters, so building an instance raises no change notices.
        /// </summary>
        public StagingMaterialList() : base()
        {
            // DateTime.MinValue is the default Archived value. No other value is set in this type.
            fArchived = DateTime.MinValue;
            // Starting the name at "" means a fresh list compares against an empty string in the
            // setter, so assigning "" to a new list is a no-op.
            fItemNo = "";
        }
    }
    /// <summary>
    /// The security attribute uses CanView for viewing and CanEdit for both editing and deleting,
    /// so any user who may edit a list may also delete it.
    /// </summary>
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingMaterialList>), CanEdit = typeof(CanEdit<StagingMaterialList>), CanDelete = typeof(CanEdit<StagingMaterialList>))]
    public class StagingMaterialListDocument : EntityDocument<StagingMaterialListLink>, ILicense<ManufacturingLicense>
    {
        public StagingMaterialListDocument() : base()
        {
        }
    }
    /// <summary>
    /// Refers to a StagingMaterialList by its Guid ID and carries its own copy of the name, which
    /// nothing here keeps in step with the list.
    /// </summary>
    [Obsolete]
    public class StagingMaterialListLink : EntityLink<StagingMaterialList>
    {
        private Guid fStagingMaterialListGuid;
        /// <summary>
        /// Overrides the base link ID with a local backing field. The setter uses Guid's value
        /// inequality, so assigning an equal Guid held in a different variable raises nothing.
        /// </summary>
        public override Guid ID
        {
            get { return GetValue<Guid>(ref fStagingMaterialListGuid, "ID"); }
            set
            {
                if (fStagingMaterialListGuid != value)
                {
                    var _oldValue = ID;
                    SetValue(ref fStagingMaterialListGuid, "ID", value);
                    OnPropertyChanged("ID", _oldValue, ID);

                }
            }
        }

        /// <summary>
        /// This field stores Name, mirroring StagingMaterialList.Name so the name can be shown
        /// without loading the list.
        /// </summary>
        private string fItemNo;
        public string Name
        {
            get { return GetValue<string>(ref fItemNo, "Name"); }
            set
            {
                if (!String.Equals(fItemNo, value))
                {
                    var _oldValue = Name;
                    SetValue(ref fItemNo, "Name", value);
                    OnPropertyChanged("Name", _oldValue, Name);
                }
            }
        }

        /// <summary>
        /// Only the name is initialised, and the ID keeps its default until it is assigned.
        /// </summary>
        public StagingMaterialListLink() : base()
        {
            fItemNo = "";
        }
    }






    /// <summary>
    /// The staged form of a manufacturing packet: descriptive text, links to its job, ITP, setout,
    /// template group and template, a quantity, and a hidden link to the packet built from it.
    /// </summary>
    [Obsolete]
    public class StagingManufacturingPacket : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        private string fTitle;

        /// <summary>
        /// EditorSequence places Title, Serial, Job and ITP at positions 1 to 4 in the editor. The
        /// remaining properties carry no sequence number of their own.
        /// </summary>
        [EditorSequence(1)]
        [TextBoxEditor]
        public string Title
        {
            get { return GetValue<string>(ref fTitle, "Title"); }
            set
            {
                if (!String.Equals(fTitle, value))
                {
                    var _oldValue = Title;
                    SetValue(ref fTitle, "Title", value);
                    OnPropertyChanged("Title", _oldValue, Title);
                }
            }
        }

        private string fSerial;
        /// <summary>
        /// The serial uses a code editor that is visible and editable by default.
        /// </summary>
        [EditorSequence(2)]
        [CodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = Editable.Enabled)]
        public string Serial
        {
            // GetValue is called without an explicit type argument here, so the type is inferred
            // from the ref field as string, the same as GetValue<string>.
            get { return GetValue(ref fSerial, "Serial"); }
            set
            {
                // This setter returns early instead of wrapping its body in an if, and reads the
                // new value back into _newValue before raising the notice. The result is the same
                // as in the other setters.
                if (String.Equals(value, fSerial))
                    return;

                var _oldValue = Serial;
                SetValue(ref fSerial, "Serial", value);
                var _newValue = Serial;

                OnPropertyChanged("Serial", _oldValue, _newValue);

            }
        }

        private JobLink fJob;
        [EditorSequence(3)]
        public JobLink Job
        {
            get { return GetValue<JobLink>(ref fJob, "Job"); }
            set
            {
                // Static object.Equals returns true when both sides are null, false when only one
                // is null, and otherwise calls the link's own Equals. Whether two separate link
                // objects with the same ID count as equal therefore depends on that Equals.
                if (object.Equals(fJob, value))
                    return;
                var _oldValue = Job;
                SetValue(ref fJob, "Job", value);
                OnPropertyChanged("Job", _oldValue, Job);
            }
        }

        private JobITPLink fITP;
        [EditorSequence(4)]
        public JobITPLink ITP
        {
            get { return GetValue<JobITPLink>(ref fITP, "ITP"); }
            set
            {
                if (object.Equals(fITP, value))
                    return;
                var _oldValue = ITP;
                SetValue(ref fITP, "ITP", value);
                OnPropertyChanged("ITP", _oldValue, ITP);
            }
        }

        private StagingSetoutLink fStagingSetout;
        /// <summary>
        /// Hidden from the editor. It is set by code, not by the user.
        /// </summary>
        [NullEditor]
        public StagingSetoutLink StagingSetout
        {
            get { return GetValue<StagingSetoutLink>(ref fStagingSetout, "StagingSetout"); }
            set
            {
                if (object.Equals(fStagingSetout, value))
                    return;
                var _oldValue = StagingSetout;
                SetValue(ref fStagingSetout, "StagingSetout", value);
                OnPropertyChanged("StagingSetout", _oldValue, StagingSetout);
            }
        }

        private string fWatermark;
        /// <summary>
        /// Watermark has no editor attribute and starts as "" from the constructor.
        /// </summary>
        public string Watermark
        {
            get { return GetValue(ref fWatermark, "Watermark"); }
            set
            {
                if (String.Equals(fWatermark, value))
                    return;
                var _oldValue = Watermark;
                SetValue(ref fWatermark, "Watermark", value);
                OnPropertyChanged("Watermark", _oldValue, Watermark);
            }
        }

        private string fLocation;
        /// <summary>
        /// Unlike the other string fields, fLocation is not set in the constructor, so it starts as
        /// null. Assigning "" to a fresh packet counts as a change and raises a notice.
        /// </summary>
        [TextBoxEditor]
        public string Location
        {
            get { return GetValue(ref fLocation, "Location"); }
            set
            {
                if (String.Equals(fLocation, value))
                    return;
                var _oldValue = Location;
                SetValue(ref fLocation, "Location", value);
                OnPropertyChanged("Location", _oldValue, Location);
            }
        }

        private int fQuantity;
        public int Quantity
        {
            get { return GetValue<int>(ref fQuantity, "Quantity"); }
            set
            {
                // No range check applies, so zero and negative quantities are stored as given.
                if (fQuantity != value)
                {
                    var _oldValue = Quantity;
                    SetValue(ref fQuantity, "Quantity", value);
                    OnPropertyChanged("Quantity", _oldValue, Quantity);
                }
            }
        }

        private string fBarcodeQuantity;
        public string BarcodeQuantity
        {
            get { return GetValue<string>(ref fBarcodeQuantity, "BarcodeQuantity"); }
            set
            {
                if (!String.Equals(fBarcodeQuantity, value))
                {
                    var _oldValue = BarcodeQuantity;
                    SetValue(ref fBarcodeQuantity, "BarcodeQuantity", value);
                    OnPropertyChanged("BarcodeQuantity", _oldValue, BarcodeQuantity);
                }
            }
        }

        private ManufacturingTemplateGroupLink fGroup;
        /// <summary>
        /// Group and Template have no editor attributes, and nothing here ties the chosen template
        /// to the chosen group.
        /// </summary>
        public ManufacturingTemplateGroupLink Group
        {
            get { return GetValue<ManufacturingTemplateGroupLink>(ref fGroup, "Group"); }
            set
            {
                if (object.Equals(fGroup, value))
                    return;
                var _oldValue = Group;
                SetValue(ref fGroup, "Group", value);
                OnPropertyChanged("Group", _oldValue, Group);
            }
        }

        private ManufacturingTemplateLink fTemplate;
        public ManufacturingTemplateLink Template
        {
            get { return GetValue<ManufacturingTemplateLink>(ref fTemplate, "Template"); }
            set
            {
                if (object.Equals(fTemplate, value))
                    return;
                var _oldValue = Template;
                SetValue(ref fTemplate, "Template", value);
                OnPropertyChanged("Template", _oldValue, Template);
            }
        }

        private ManufacturingPacketLink fManufacturingPacket;
        /// <summary>
        /// Hidden from the editor. It holds the real packet related to this staging packet, and the
        /// shown code never sets it.
        /// </summary>
        [NullEditor]
        public ManufacturingPacketLink ManufacturingPacket
        {
            get { return GetValue<ManufacturingPacketLink>(ref fManufacturingPacket, "ManufacturingPacket"); }
            set
            {
                if (object.Equals(fManufacturingPacket, value))
                    return;
                var _oldValue = ManufacturingPacket;
                SetValue(ref fManufacturingPacket, "ManufacturingPacket", value);
                OnPropertyChanged("ManufacturingPacket", _oldValue, ManufacturingPacket);
            }
        }


        public StagingManufacturingPacket() : base()
        {
            // BarcodeQuantity is a string kept apart from Quantity, and nothing here keeps the two
            // in step.
            fBarcodeQuantity = "";
            // A new staging packet defaults to a quantity of 1. The string fields start empty
            // rather than null, so String.Equals in the setters compares against "".
            fQuantity = 1;
            fWatermark = "";
            fSerial = "";
            fTitle = "";
        }
    }
    /// <summary>
    /// The security attribute uses the packet's CanView and CanEdit types rather than the
    /// component's own, so the rules for staged packets also govern their components. Dimensions
    /// come from the DimensionedEntity&lt;ProductDimensions&gt; base, which this type overrides.
    /// </summary>
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingManufacturingPacket>), CanEdit = typeof(CanEdit<StagingManufacturingPacket>), CanDelete = typeof(CanEdit<StagingManufacturingPacket>))]
    public class StagingManufacturingPacketComponent : DimensionedEntity<ProductDimensions>, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        private StagingManufacturingPacketLink fPacket;
        /// <summary>
        /// Hidden from the editor, and marked DeleteAction.Cascade, so a delete of the owning
        /// staged packet is set to cascade to its components.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public StagingManufacturingPacketLink Packet
        {
            get { return GetValue<StagingManufacturingPacketLink>(ref fPacket, "Packet"); }
            set
            {
                if (object.Equals(fPacket, value))
                    return;
                var _oldValue = Packet;
                SetValue(ref fPacket, "Packet", value);
                OnPropertyChanged("Packet", _oldValue, Packet);
            }
        }

        private string fDescription;
        [EditorSequence(1)]
        public string Description
        {
            get { return GetValue(ref fDescription, "Description"); }
            set
            {
                if (String.Equals(fDescription, value))
                    return;
                var _oldValue = Description;
                SetValue(ref fDescription, "Description", value);
                OnPropertyChanged("Description", _oldValue, Description);
            }
        }

        private ProductLink fProduct;
        /// <summary>
        /// Marked DeleteAction.SetNull, so a delete of the product is set to clear this link rather
        /// than remove the component.
        /// </summary>
        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ProductLink Product
        {
            get { return GetValue<ProductLink>(ref fProduct, "Product"); }
            set
            {
                if (object.Equals(fProduct, value))
                    return;
                var _oldValue = Product;
                SetValue(ref fProduct, "Product", value);
                OnPropertyChanged("Product", _oldValue, Product);
            }
        }

        private int fQuantity;
        [EditorSequence(3)]
        public int Quantity
        {
            get { return GetValue(ref fQuantity, "Quantity"); }
            set
            {
                // Any int, including zero or a negative number, is stored. CreateComponent copies
                // it unchanged.
                if (fQuantity == value)
                    return;
                var _oldValue = Quantity;
                SetValue(ref fQuantity, "Quantity", value);
                OnPropertyChanged("Quantity", _oldValue, Quantity);

            }
        }

        private ProductDimensions fDimensions;
        /// <summary>
        /// The editor attribute names ProductDimensions, matching the generic argument of the base
        /// class.
        /// </summary>
        [DimensionsEditor(typeof(ProductDimensions))]
        public override ProductDimensions Dimensions
        {
            get { return GetValue(ref fDimensions, "Dimensions"); }
            set
            {
                if (object.Equals(fDimensions, value))
                    return;
                var _OldValue = Dimensions;
                SetValue(ref fDimensions, "Dimensions", value);
                OnPropertyChanged("Dimensions", _OldValue, Dimensions);
            }
        }

        /// <summary>
        /// Builds a new packet component from this staged one, tied to the packet with the given
        /// ID. Only Description, Quantity, the product ID and the dimensions are carried over, and
        /// nothing is saved here. The nested initializers (Packet = { ID = ... }, Product = { ID =
        /// ... }) set values on the link objects the new component already holds; they do not
        /// assign new links. Reading Product.ID needs this component's Product link to be present.
        /// </summary>
        public ManufacturingPacketComponent CreateComponent(Guid packetID)
        {
            // Worked example: a staged component with Description "Bolt", Quantity 3 and product
            // ID X, called with packet ID P, yields a new component with Description "Bolt",
            // Quantity 3, Packet.ID P and Product.ID X. The new component's Packet points to the
            // real packet, not to this staged component's Packet.
            var component = new ManufacturingPacketComponent()
            {
                Description = Description,
                Packet = { ID = packetID },
                Product = { ID = Product.ID },
                Quantity = Quantity
            };
            // Dimensions are copied into the new component's existing Dimensions object, not
            // assigned, so the two components never share one instance. The meaning of the false
            // argument is left as CopyFrom defines it.
            component.Dimensions.CopyFrom(this.Dimensions, false);
            // The caller receives an unsaved object and decides whether and when to store it.
            return component;
        }

        /// <summary>
        /// A static constructor, so the registration happens before any instance is used.
        /// </summary>
        static StagingManufacturingPacketComponent()
        {
            // Runs once per type. It registers Product.Name as the linked source for Description,
            // so Description follows the chosen product's name. Changing the expressions changes
            // which field gets filled.
            LinkedProperties.Register<StagingManufacturingPacketComponent, ProductLink, string>(
                x => x.Product,
                x => x.Name,
                x => x.Description
            );
        }

        /// <summary>
        /// Only the quantity is set. The description, product and dimensions stay as the base class
        /// and GetValue leave them until they are assigned.
        /// </summary>
        public StagingManufacturingPacketComponent() : base()
        {
            // A new staged component defaults to a quantity of 1. CreateComponent passes this
            // value straight through.
            fQuantity = 1;
        }
    }
    /// <summary>
    /// A link to a staged component by ID only. The ID is hidden from editing.
    /// </summary>
    public class StagingManufacturingPacketComponentLink : EntityLink<StagingManufacturingPacketComponent>
    {
        /// <summary>
        /// Unlike the other link types here, this one is not marked Obsolete and carries no display
        /// fields, only the ID.
        /// </summary>
        private Guid fStagingManufacturingPacketComponentGuid;
        [NullEditor]
        public override Guid ID
        {
            get { return GetValue(ref fStagingManufacturingPacketComponentGuid, "ID"); }
            set
            {
                if (fStagingManufacturingPacketComponentGuid != value)
                {
                    var _oldValue = ID;
                    SetValue(ref fStagingManufacturingPacketComponentGuid, "ID", value);
                    OnPropertyChanged("ID", _oldValue, ID);
                }
            }
        }
    }

    /// <summary>
    /// Refers to a StagingManufacturingPacket by ID and carries copies of its Title, Serial, Job
    /// and Quantity, which nothing in this type keeps in step with the packet.
    /// </summary>
    [Obsolete]
    public class StagingManufacturingPacketLink : EntityLink<StagingManufacturingPacket>
    {
        private Guid fStagingManufacturingPacketGuid;
        public override Guid ID
        {
            get { return GetValue<Guid>(ref fStagingManufacturingPacketGuid, "ID"); }
            set
            {
                if (fStagingManufacturingPacketGuid != value)
                {
                    var _oldValue = ID;
                    SetValue(ref fStagingManufacturingPacketGuid, "ID", value);
                    OnPropertyChanged("ID", _oldValue, ID);

                }
            }
        }

        private string fTitle;

        public string Title
        {
            get { return GetValue<string>(ref fTitle, "Title"); }
            set
            {
                if (!String.Equals(fTitle, value))
                {
                    var _oldValue = Title;
                    SetValue(ref fTitle, "Title", value);
                    OnPropertyChanged("Title", _oldValue, Title);
                }
            }
        }

        private string fSerial;
        /// <summary>
        /// Uses the same code editor settings as the Serial on the packet itself.
        /// </summary>
        [CodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = Editable.Enabled)]
        public string Serial
        {
            get { return GetValue<string>(ref fSerial, "Serial"); }
            set
            {
                if (!String.Equals(fSerial, value))
                {
                    var _oldValue = Serial;
                    SetValue(ref fSerial, "Serial", value);
                    OnPropertyChanged("Serial", _oldValue, Serial);
                }
            }
        }
        private JobLink fJob;
        public JobLink Job
        {
            get { return GetValue<JobLink>(ref fJob, "Job"); }
            set
            {
                if (object.Equals(fJob, value))
                    return;
                var _oldValue = Job;
                SetValue(ref fJob, "Job", value);
                OnPropertyChanged("Job", _oldValue, Job);
            }
        }


        /// <summary>
        /// The constructor leaves fQuantity at 0, while a new packet starts at 1, so a fresh link
        /// and a fresh packet begin with different quantities.
        /// </summary>
        private int fQuantity;
        public int Quantity
        {
            get { return GetValue<int>(ref fQuantity, "Quantity"); }
            set
            {
                if (fQuantity != value)
                {
                    var _oldValue = Quantity;
                    SetValue(ref fQuantity, "Quantity", value);
                    OnPropertyChanged("Quantity", _oldValue, Quantity);
                }
            }
        }

        /// <summary>
        /// Title and Serial start as "" to match the packet's defaults. Job and Quantity are left
        /// unset.
        /// </summary>
        public StagingManufacturingPacketLink() : base()
        {
            fSerial = "";
            fTitle = "";
        }
    }

    /// <summary>
    /// One stage in a staged packet's route through manufacturing sections, with a time, a sequence
    /// type and a sequence number. It implements IManufacturingPacketStageGenerator and
    /// ISequenceable, and takes its security rules from the staged packet, like the component does.
    /// </summary>
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingManufacturingPacket>), CanEdit = typeof(CanEdit<StagingManufacturingPacket>), CanDelete = typeof(CanEdit<StagingManufacturingPacket>))]
    public class StagingManufacturingPacketStage : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>, IManufacturingPacketStageGenerator, ISequenceable
    {
        private StagingManufacturingPacketLink fPacket;
        /// <summary>
        /// Packet carries no EntityRelationship attribute, unlike the component's Packet, so no
        /// delete action is declared for the stage when its packet goes.
        /// </summary>
        public StagingManufacturingPacketLink Packet
        {
            get { return GetValue(ref fPacket, "Packet"); }
            set
            {
                if (object.Equals(fPacket, value))
                    return;
                var _OldValue = Packet;
                SetValue(ref fPacket, "Packet", value);
                OnPropertyChanged("Packet", _OldValue, Packet);

            }
        }

        private ManufacturingSectionLink fSection;
        /// <summary>
        /// Marked DeleteAction.Cascade, so a delete of the manufacturing section is set to cascade
        /// to the stages that point at it.
        /// </summary>
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingSectionLink Section
        {
            get { return GetValue<ManufacturingSectionLink>(ref fSection, "Section"); }
            set
            {
                if (object.Equals(fSection, value))
                    return;
                var _OldValue = Section;
                SetValue(ref fSection, "Section", value);
                OnPropertyChanged("Section", _OldValue, Section);
            }
        }
        private TimeSpan fTime;
        [EditorSequence(2)]
        [TimeOfDayEditor]
        public TimeSpan Time
        {
            get { return GetValue<TimeSpan>(ref fTime, "Time"); }
            set
            {
                if (TimeSpan.Equals(fTime, value))
                    return;
                var _OldValue = Time;
                SetValue(ref fTime, "Time", value);
                OnPropertyChanged("Time", _OldValue, Time);
            }
        }

        private SequenceType fSequenceType;
        /// <summary>
        /// The enum lookup editor lists the values of SequenceType, and the constructor preselects
        /// Link.
        /// </summary>
        [EditorSequence(3)]
        [EnumLookupEditor(typeof(SequenceType))]
        public SequenceType SequenceType
        {
            get { return GetValue(ref fSequenceType, "SequenceType"); }
            set
            {
                if (fSequenceType == value)
                    return;
                var _OldValue = SequenceType;
                SetValue(ref fSequenceType, "SequenceType", value);
                OnPropertyChanged("SequenceType", _OldValue, SequenceType);

            }
        }

        private long fSequence;
        /// <summary>
        /// Hidden from editing. The ISequenceable ordering sets this value, and it fixes the order
        /// of stages within a packet.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref fSequence, "Sequence"); }
            set
            {
                if (fSequence == value)
                    return;
                var _OldValue = Sequence;
                SetValue(ref fSequence, "Sequence", value);
                OnPropertyChanged("Sequence", _OldValue, Sequence);
            }
        }

        private string fQualityChecks;
        /// <summary>
        /// Hidden from the editor and empty by default, so a new stage carries no quality checks
        /// until something sets them.
        /// </summary>
        [NullEditor]
        public string QualityChecks
        {
            get { return GetValue(ref fQualityChecks, "QualityChecks"); }
            set
            {
                if (String.Equals(fQualityChecks, value))
                    return;
                var _OldValue = QualityChecks;
                SetValue(ref fQualityChecks, "QualityChecks", value);
                OnPropertyChanged("QualityChecks", _OldValue, QualityChecks);
            }
        }

        /// <summary>
        /// QualityChecks starts as "" rather than null, so the setter compares against an empty
        /// string. Section, Time and Sequence keep their field defaults until assigned.
        /// </summary>
        public StagingManufacturingPacketStage() : base()
        {
            fQualityChecks = "";
            // New stages default to SequenceType.Link.
            fSequenceType = SequenceType.Link;
        }
    }
}
