using System;
using System.ComponentModel;
using ObmeLor.Core;


namespace Selnoto.Classes
{
    [Obsolete]
    public class StagingMaterialList : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        /// <summary>
        /// This field stores Name.
        /// </summary>
        private string fItemNo;

        public string Name
        {
            get { return GetValue<string>(ref fItemNo, "Name"); }
            // Every setter follows the same order: it skips when the value is unchanged, reads the
            // old value through the getter, stores the new one, then reads it back. The change
            // notice therefore carries the values as GetValue returns them, and setting the same
            // value twice raises no notice.
            set
            {
                if (!String.Equals(fItemNo, value))
                {
                    var _oldValue = Name;
                    SetValue(ref fItemNo, "Name", value);
                    var _newValue = Name;
                    OnPropertyChanged("Name", _oldValue, _newValue);
                }
            }
        }

        private DateTime fArchived;
        public DateTime Archived
        {
            get { return GetValue<DateTime>(ref fArchived, "Archived"); }
            set
            {
                if (!DateTime.Equals(fArchived, value))
                {
                    var _oldValue = Archived;
                    SetValue(ref fArchived, "Archived", value);
                    var _newValue = Archived;
                    OnPropertyChanged("Archived", _oldValue, _newValue);
                }
            }
        }


        public StagingMaterialList() : base()
        {
            // DateTime.MinValue is the default Archived value. No other value is set in this type.
            fArchived = DateTime.MinValue;
            fItemNo = "";
        }
    }
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingMaterialList>), CanEdit = typeof(CanEdit<StagingMaterialList>), CanDelete = typeof(CanEdit<StagingMaterialList>))]
    public class StagingMaterialListDocument : EntityDocument<StagingMaterialListLink>, ILicense<ManufacturingLicense>
    {
        public StagingMaterialListDocument() : base()
        {
        }
    }
    [Obsolete]
    public class StagingMaterialListLink : EntityLink<StagingMaterialList>
    {
        private Guid fStagingMaterialListGuid;
        public override Guid ID
        {
            get { return GetValue<Guid>(ref fStagingMaterialListGuid, "ID"); }
            set
            {
                if (fStagingMaterialListGuid != value)
                {
                    var _oldValue = ID;
                    SetValue(ref fStagingMaterialListGuid, "ID", value);
                    var _newValue = ID;
                    OnPropertyChanged("ID", _oldValue, _newValue);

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
                    var _newValue = Name;
                    OnPropertyChanged("Name", _oldValue, _newValue);
                }
            }
        }

        public StagingMaterialListLink() : base()
        {
            fItemNo = "";
        }
    }






    [Obsolete]
    public class StagingManufacturingPacket : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        private string fTitle;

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
                    var _newValue = Title;
                    OnPropertyChanged("Title", _oldValue, _newValue);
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
            get { return GetValue(ref fSerial, "Serial"); }
            set
            {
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
                if (object.Equals(fJob, value))
                    return;
                var _oldValue = Job;
                SetValue(ref fJob, "Job", value);
                var _newValue = Job;
                OnPropertyChanged("Job", _oldValue, _newValue);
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
                var _newValue = ITP;
                OnPropertyChanged("ITP", _oldValue, _newValue);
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
                var _newValue = StagingSetout;
                OnPropertyChanged("StagingSetout", _oldValue, _newValue);
            }
        }

        private string fWatermark;
        public string Watermark
        {
            get { return GetValue(ref fWatermark, "Watermark"); }
            set
            {
                if (String.Equals(fWatermark, value))
                    return;
                var _oldValue = Watermark;
                SetValue(ref fWatermark, "Watermark", value);
                var _newValue = Watermark;
                OnPropertyChanged("Watermark", _oldValue, _newValue);
            }
        }

        private string fLocation;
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
                var _newValue = Location;
                OnPropertyChanged("Location", _oldValue, _newValue);
            }
        }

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
                    var _newValue = Quantity;
                    OnPropertyChanged("Quantity", _oldValue, _newValue);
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
                    var _newValue = BarcodeQuantity;
                    OnPropertyChanged("BarcodeQuantity", _oldValue, _newValue);
                }
            }
        }

        private ManufacturingTemplateGroupLink fGroup;
        public ManufacturingTemplateGroupLink Group
        {
            get { return GetValue<ManufacturingTemplateGroupLink>(ref fGroup, "Group"); }
            set
            {
                if (object.Equals(fGroup, value))
                    return;
                var _oldValue = Group;
                SetValue(ref fGroup, "Group", value);
                var _newValue = Group;
                OnPropertyChanged("Group", _oldValue, _newValue);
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
                var _newValue = Template;
                OnPropertyChanged("Template", _oldValue, _newValue);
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
                var _newValue = ManufacturingPacket;
                OnPropertyChanged("ManufacturingPacket", _oldValue, _newValue);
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
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingManufacturingPacket>), CanEdit = typeof(CanEdit<StagingManufacturingPacket>), CanDelete = typeof(CanEdit<StagingManufacturingPacket>))]
    public class StagingManufacturingPacketComponent : DimensionedEntity<ProductDimensions>, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        private StagingManufacturingPacketLink fPacket;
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
                var _newValue = Packet;
                OnPropertyChanged("Packet", _oldValue, _newValue);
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
                var _newValue = Description;
                OnPropertyChanged("Description", _oldValue, _newValue);
            }
        }

        private ProductLink fProduct;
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
                var _newValue = Product;
                OnPropertyChanged("Product", _oldValue, _newValue);
            }
        }

        private int fQuantity;
        [EditorSequence(3)]
        public int Quantity
        {
            get { return GetValue(ref fQuantity, "Quantity"); }
            set
            {
                if (fQuantity == value)
                    return;
                var _oldValue = Quantity;
                SetValue(ref fQuantity, "Quantity", value);
                var _newValue = Quantity;
                OnPropertyChanged("Quantity", _oldValue, _newValue);

            }
        }

        private ProductDimensions fDimensions;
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
                var _NewValue = Dimensions;
                OnPropertyChanged("Dimensions", _OldValue, _NewValue);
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
                    var _newValue = ID;
                    OnPropertyChanged("ID", _oldValue, _newValue);
                }
            }
        }
    }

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
                    var _newValue = ID;
                    OnPropertyChanged("ID", _oldValue, _newValue);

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
                    var _newValue = Title;
                    OnPropertyChanged("Title", _oldValue, _newValue);
                }
            }
        }

        private string fSerial;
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
                    var _newValue = Serial;
                    OnPropertyChanged("Serial", _oldValue, _newValue);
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
                var _newValue = Job;
                OnPropertyChanged("Job", _oldValue, _newValue);
            }
        }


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
                    var _newValue = Quantity;
                    OnPropertyChanged("Quantity", _oldValue, _newValue);
                }
            }
        }

        public StagingManufacturingPacketLink() : base()
        {
            fSerial = "";
            fTitle = "";
        }
    }

    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingManufacturingPacket>), CanEdit = typeof(CanEdit<StagingManufacturingPacket>), CanDelete = typeof(CanEdit<StagingManufacturingPacket>))]
    public class StagingManufacturingPacketStage : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>, IManufacturingPacketStageGenerator, ISequenceable
    {
        private StagingManufacturingPacketLink fPacket;
        public StagingManufacturingPacketLink Packet
        {
            get { return GetValue(ref fPacket, "Packet"); }
            set
            {
                if (object.Equals(fPacket, value))
                    return;
                var _OldValue = Packet;
                SetValue(ref fPacket, "Packet", value);
                var _NewValue = Packet;
                OnPropertyChanged("Packet", _OldValue, _NewValue);

            }
        }

        private ManufacturingSectionLink fSection;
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
                var _NewValue = Section;
                OnPropertyChanged("Section", _OldValue, _NewValue);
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
                var _NewValue = Time;
                OnPropertyChanged("Time", _OldValue, _NewValue);
            }
        }

        private SequenceType fSequenceType;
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
                var _NewValue = SequenceType;
                OnPropertyChanged("SequenceType", _OldValue, _NewValue);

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
                var _NewValue = Sequence;
                OnPropertyChanged("Sequence", _OldValue, _NewValue);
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
                var _NewValue = QualityChecks;
                OnPropertyChanged("QualityChecks", _OldValue, _NewValue);
            }
        }

        public StagingManufacturingPacketStage() : base()
        {
            fQualityChecks = "";
            // New stages default to SequenceType.Link.
            fSequenceType = SequenceType.Link;
        }
    }
}
