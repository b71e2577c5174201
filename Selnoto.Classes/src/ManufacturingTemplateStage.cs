/*
 * Defines a template stage entity that belongs to a manufacturing template and names a section, a
 * time of day, a sequence type, a form link and a sequence number. It also defines two lookup
 * definitions over the stage. Every property setter follows one pattern: it returns early when the
 * value is unchanged, captures the old value, stores the new one through SetValue and then passes
 * the old and stored values to OnPropertyChanged. One generator narrows stages to a single
 * template's ID, while the general lookup shows the stage ID and section name ordered by Sequence.
 */
using ObmeLor.Core;
using System;
using System.Linq;

namespace Selnoto.Classes
{
    [Caption("Template Stages")]
    [UserTracking(typeof(ManufacturingPacket))]
    [EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
    public class ManufacturingTemplateStage : Entity, IRemotable, IPersistent, ISequenceable, IOneToMany<ManufacturingTemplate>, ILicense<ManufacturingLicense>, IManufacturingPacketStageGenerator, IChildEntityLookup<ManufacturingTemplate, ManufacturingTemplateStage, ManufacturingTemplateStageManufacturingTemplateLookup>
    {
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingTemplateLink Template
        {
            get { return GetValue<ManufacturingTemplateLink>(nameof(Template)); }
            set
            {
                // An equal value returns before any store or notification, so assigning the
                // current link again is silent. The old value must be read before SetValue,
                // because afterwards the getter already yields the new one.
                if (Equals(Template, value)) return;
                var pTemplate = Template;
                
                SetValue(nameof(Template), value);
                OnPropertyChanged(nameof(Template), pTemplate, Template);
            }
        }

        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingSectionLink Section
        {
            get { return GetValue<ManufacturingSectionLink>(nameof(Section)); }
            set
            {
                if (Equals(Section, value)) return;
                var pSection = Section;

                SetValue(nameof(Section), value);
                OnPropertyChanged(nameof(Section), pSection, Section);
            }
        }

        [EditorSequence(2)]
        [TimeOfDayEditor]
        public TimeSpan Time
        {
            get { return GetValue<TimeSpan>(nameof(Time)); }
            set
            {
                // TimeSpan equality compares ticks, so assigning the time already stored, for
                // example 09:00 over 09:00, neither stores nor notifies.
                if (TimeSpan.Equals(Time, value)) return;
                var pTime = Time;

                SetValue(nameof(Time), value);
                OnPropertyChanged(nameof(Time), pTime, Time);
            }
        }

        [EditorSequence(3)]
        [EnumLookupEditor(typeof(SequenceType))]
        public SequenceType SequenceType
        {
            get { return GetValue<SequenceType>(nameof(SequenceType)); }
            set
            {
                if (this.SequenceType == value) return;
                var pSequenceType = this.SequenceType;

                this.SetValue(nameof(SequenceType), value);
                this.OnPropertyChanged(nameof(SequenceType), pSequenceType, SequenceType);
            }
        }

        
        /// <summary>
        /// The ObsoleteProperty attribute names DigitalForm as the replacement for this link. The
        /// setter still stores and notifies in the same way as the other properties.
        /// </summary>
        [Obsolete("Replaced by DigitalForm"),ObsoleteProperty(nameof(DigitalForm))]
        public QAFormLink QAForm
        {
            get { return GetValue<QAFormLink>(nameof(QAForm)); }
            set
            {
                if (Equals(QAForm, value)) return;
                var pQAForm = QAForm;

                SetValue(nameof(QAForm), value);
                OnPropertyChanged(nameof(QAForm), pQAForm, QAForm);
            }
        }

        [EditorSequence(4)]
        public DigitalFormLink DigitalForm
        {
            get => GetValue<DigitalFormLink>(nameof(DigitalForm));
            set
            {
                if (Equals(DigitalForm, value)) return;
                var pDigitalForm = DigitalForm;

                SetValue(nameof(DigitalForm), value);
                OnPropertyChanged(nameof(DigitalForm), pDigitalForm, DigitalForm);
            }
        }

        [NullEditor]
        public string QualityChecks
        {
            get { return GetValue<string>(nameof(QualityChecks)); }
            set
            {
                // Ordinal comparison makes letter case count, so changing "ok" to "OK" stores the
                // value and notifies.
                if (string.Equals(QualityChecks, value, StringComparison.Ordinal)) return;
                var pQualityChecks = QualityChecks;

                SetValue(nameof(QualityChecks), value);
                OnPropertyChanged(nameof(QualityChecks), pQualityChecks, QualityChecks);
            }
        }
        
        [NullEditor]
        public long Sequence
        {
            get { return GetValue<long>(nameof(Sequence)); }
            set
            {
                if (Sequence == value) return;
                var pSequence = Sequence;

                SetValue(nameof(Sequence), value);
                OnPropertyChanged(nameof(Sequence), pSequence, Sequence);
            }
        }

        /// <summary>
        /// New stages start with SequenceType.Link, and the value is assigned through the property
        /// setter rather than stored directly.
        /// </summary>
        public ManufacturingTemplateStage()
        {
            SequenceType = SequenceType.Link;
        }
    }

    internal class ManufacturingTemplateStageManufacturingTemplateLookup: LookupDefinitionGenerator<ManufacturingTemplateStage,ManufacturingTemplate>
    {
        /// <summary>
        /// Only the first template's ID is used: for templates A and B, the filter keeps stages
        /// whose Template.ID equals A's ID. An empty array yields null instead of a filter, and a
        /// null array makes Any throw ArgumentNullException.
        /// </summary>
        public override Filter<ManufacturingTemplateStage> DefineFilter(ManufacturingTemplate[] items)
        {
            if (items.Any())
                return Filter<ManufacturingTemplateStage>.Where(x => x.Template.ID).IsEqualTo(items.First().ID);
            return null;
        }

        /// <summary>
        /// The filter above reads nothing but the template ID, so ID is the single column
        /// requested.
        /// </summary>
        public override Columns<ManufacturingTemplate> DefineFilterColumns()
        {
            return Columns.None<ManufacturingTemplate>().Add(x => x.ID);
        }
    }

    public class ManufacturingTemplateStageLookups : EntityLookup<ManufacturingTemplateStage>
    {
        /// <summary>
        /// Each lookup row carries the stage ID and the name of its linked section.
        /// </summary>
        public override Columns<ManufacturingTemplateStage> DefineColumns() => Columns.None<ManufacturingTemplateStage>().Add(
            x => x.ID,
            x => x.Section.Name
        );

        public override Filter<ManufacturingTemplateStage> DefineFilter() => null;

        /// <summary>
        /// Results are ordered by Sequence, and DefineFilter above returns null instead of a
        /// condition.
        /// </summary>
        public override SortOrder<ManufacturingTemplateStage> DefineSortOrder()
        {
            return new SortOrder<ManufacturingTemplateStage>(x => x.Sequence);
        }
    }
}
