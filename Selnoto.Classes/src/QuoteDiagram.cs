/*
 * Defines a diagram attached to a quote and the shapes drawn on diagrams. QuoteDiagram is numbered
 * through IStringAutoIncrement on Number, points at a QuoteDocument page, and holds free-form Data
 * and Notes strings; its nested lookup limits documents to the diagram's own quote.
 * QuoteDiagramEntity is the abstract base holding caption, activity, group, size and sequence.
 * QuoteDiagramArea and QuoteDiagramConnector add colours, and areas also add a takeoff unit. All
 * three shape classes take their view, edit and delete rights from the QuoteDiagram permissions.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class QuoteDiagram : Entity, IRemotable, IPersistent, IOneToMany<Quote>, IStringAutoIncrement<QuoteDiagram>, ILicense<QuotesManagementLicense>
    {
        private QuoteLink quote;
        
        /// <summary>
        /// The quote relationship is declared SetNull rather than Cascade.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public QuoteLink Quote
        {
            get => GetValue(ref quote);
            set => SetValue(ref quote, value);
        }

        /// <summary>
        /// Filled by the auto-increment declared at the bottom of the class.
        /// </summary>
        private String number;
        
        public string Number
        {
            get => GetValue(ref number);
            set => SetValue(ref number, value);
        }
        
        private String description;
        
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }

        private QuoteDocumentLink document;
        [LookupDefinition(typeof(QuoteDocumentLookup))]
        public QuoteDocumentLink Document
        {
            get => GetValue(ref document);
            set => SetValue(ref document, value);
        }
        
        private int documentPage;
        
        public int DocumentPage
        {
            get => GetValue(ref documentPage);
            set => SetValue(ref documentPage, value);
        }
        
        private string data;
        
        public string Data
        {
            get => GetValue(ref data);
            set => SetValue(ref data, value);
        }

        private string notes;
        public string Notes
        {
            get => GetValue(ref notes); set => SetValue(ref notes, value);
        }

        /// <summary>
        /// Number is the string field the auto-increment interface fills.
        /// </summary>
        public Expression<Func<QuoteDiagram, string>> AutoIncrementField() => x => x.Number;

        public Filter<QuoteDiagram> AutoIncrementFilter() => null;

        public string AutoIncrementPrefix() => "";

        /// <summary>
        /// D4 pads to at least four digits. A counter value of 7 becomes "0007", while 12345 stays
        /// "12345" because the width is only a minimum.
        /// </summary>
        public string AutoIncrementFormat() => "{0:D4}";

        public int AutoIncrementDefault() => 1;
        
        private class QuoteDocumentLookup : LookupDefinitionGenerator<QuoteDocument, QuoteDiagram>
        {
            /// <summary>
            /// As in the takeoff lookup on QuoteDesignItem, only the first diagram is used, and
            /// documents whose Entity.ID equals that diagram's Quote.ID are offered. Null or empty
            /// input falls back to the default QuoteDocument filter.
            /// </summary>
            public override Filter<QuoteDocument> DefineFilter(QuoteDiagram[] items)
            {
                if (items is not null && items.Any())
                {
                    return FilterBuilder.IsEqualTo(Filter<QuoteDocument>.Where(x => x.Entity.ID), items.First().Quote.ID);
                }
                return LookupFactory.DefineFilter<QuoteDocument>();
            }

            /// <summary>
            /// Quote.ID is the only diagram field that DefineFilter reads.
            /// </summary>
            public override Columns<QuoteDiagram> DefineFilterColumns()
            {
                return Columns.None<QuoteDiagram>()
                    .Add(x => x.Quote.ID);
            }
        }
    }

    [EntitySecurity(CanView = typeof(CanView<QuoteDiagram>), CanEdit = typeof(CanEdit<QuoteDiagram>), CanDelete = typeof(CanEdit<QuoteDiagram>))]
    public class QuoteDiagramArea : QuoteDiagramEntity
    {
        private string fillColor;
        /// <summary>
        /// Editor order 10 and 11 put the colours after the inherited fields, which use 1 to 6.
        /// </summary>
        [ColorEditor]
        [EditorSequence(10)]
        public string FillColor
        {
            get => GetValue(ref fillColor);
            set => SetValue(ref fillColor, value);
        }
        
        private string lineColor;
        [ColorEditor]
        [EditorSequence(11)]
        public string LineColor
        {
            get => GetValue(ref lineColor);
            set => SetValue(ref lineColor, value);
        }

        private QuoteTakeOffUnitLink takeoffUnit;

        public QuoteTakeOffUnitLink TakeoffUnit
        {
            get => GetValue(ref takeoffUnit);
            set => SetValue(ref takeoffUnit, value);
        }


        /// <summary>
        /// The base constructor runs first, so a new area starts active with an empty group and
        /// then gets its default line and fill colours. The fields are assigned directly, not
        /// through SetValue.
        /// </summary>
        public QuoteDiagramArea()
        {
            lineColor = "#000000";
            fillColor = "#AAAAAA";
        }
    }

    [EntitySecurity(CanView = typeof(CanView<QuoteDiagram>), CanEdit = typeof(CanEdit<QuoteDiagram>), CanDelete = typeof(CanEdit<QuoteDiagram>))]
    public class QuoteDiagramConnector : QuoteDiagramEntity, ILicense<QuotesManagementLicense>
    {

        private QuoteDiagramConnectorType type;

        /// <summary>
        /// Sequences 10 and 12 place the connector fields after the base class's fields.
        /// </summary>
        [EditorSequence(10)]
        [EnumLookupEditor(typeof(QuoteDiagramConnectorType))]
        public QuoteDiagramConnectorType Type
        {
            get => GetValue(ref type);
            set => SetValue(ref type, value);
        }
        
        private string color;
        [ColorEditor]
        [EditorSequence(12)]
        public string Color
        {
            get => GetValue(ref color);
            set => SetValue(ref color, value);
        }

        /// <summary>
        /// Only Color gets a default here; Type keeps the enum's zero value.
        /// </summary>
        public QuoteDiagramConnector()
        {
            color = "#AAAAAA";
        }
    }

    
    /// <summary>
    /// Links to a QuoteDiagram by ID, with a description that is shown but not editable.
    /// </summary>
    public class QuoteDiagramLink : EntityLink<QuoteDiagram>
    {

        private Guid id;

        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref id); set => SetValue(ref id, value);
        }
        
        private string description;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
        
    }
    
    /// <summary>
    /// Concrete shapes inherit ISequenceable and the licence through this base, and Sequence is
    /// hidden from editors.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<QuoteDiagram>), CanEdit = typeof(CanEdit<QuoteDiagram>), CanDelete = typeof(CanEdit<QuoteDiagram>))]
    public abstract class QuoteDiagramEntity : Entity, IRemotable, IPersistent, ISequenceable, ILicense<QuotesManagementLicense>
    {
        private string caption;

        [TextBoxEditor]
        [EditorSequence(1)]
        public string Caption
        {
            get => GetValue(ref caption);
            set => SetValue(ref caption, value);
        }
        
        private bool showCaption;
        
        [CheckBoxEditor]
        [EditorSequence(2)]
        public bool ShowCaption
        {
            get => GetValue(ref showCaption);
            set => SetValue(ref showCaption, value);
        }
        
        private bool active;
        
        [EditorSequence(3)]
        public bool Active
        {
            get => GetValue(ref active);
            set => SetValue(ref active, value);
        }
        
        private string group;

        [EditorSequence(4)]
        public string Group
        {
            get => GetValue(ref group);
            set => SetValue(ref group, value);
        }
        
        private int width;
        
        [EditorSequence(5)]
        public int Width
        {
            get => GetValue(ref width);
            set => SetValue(ref width, value);
        }

        private int length;
        
        [EditorSequence(6)]
        public int Length
        {
            get => GetValue(ref length);
            set => SetValue(ref length, value);
        }

        private long sequence;
        
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref sequence);
            set => SetValue(ref sequence, value);
        }

        /// <summary>
        /// Protected, so only derived shapes can be created. Group starts as an empty string
        /// instead of null, and Active starts true.
        /// </summary>
        protected QuoteDiagramEntity()
        {
            group = "";
            active = true;
        }
    }
}
