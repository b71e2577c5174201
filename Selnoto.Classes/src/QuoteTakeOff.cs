/*
 * Defines a takeoff row on a quote: a description, dimensions whose unit can be edited, an
 * optional factor, and an optional diagram reference with accompanying text. It extends
 * DimensionedEntity over QuoteTakeOffDimensions and overrides Dimensions to attach the dimensions
 * editor and mark it as a required column. View rights follow the parent quote; edit and delete
 * both need the quote's edit right. Each setter skips equal values. Otherwise it stores the value
 * and raises a change with the old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    [EntitySecurity(
         CanView = typeof(CanView<Quote>),
         CanEdit = typeof(CanEdit<Quote>),
         CanDelete = typeof(CanEdit<Quote>)
    )]
    public class QuoteTakeoff : DimensionedEntity<QuoteTakeOffDimensions>, IRemotable, IPersistent, ISequenceable, IOneToMany<Quote>, IQuoteTakeoff, ILicense<QuotesManagementLicense>
    {    

        /// <summary>
        /// Unlike the other link fields here, this one is not declared nullable; it is marked for
        /// cascade on the relationship and has no editor.
        /// </summary>
        private QuoteLink _quote;
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteLink Quote{
            get { return GetValue(ref _quote); }
            set
            {
                if (Equals(_quote, value)) return;
                var old = Quote;
                SetValue(ref _quote, value);
                OnPropertyChanged(nameof(Quote), old, Quote);
            }
        }

        private QuoteDiagramLink ? _diagram; //nullable because Entity Equals checks equality to NULL
		[NullEditor]
		public QuoteDiagramLink ? Diagram{
			get { return GetValue(ref _diagram); }
			set
			{
				if (Equals(_diagram, value)) return;
				var old = Diagram;
				SetValue(ref _diagram, value);
				OnPropertyChanged(nameof(Diagram), old, Diagram);
			}
		}

        /// <summary>
        /// Free text kept alongside Diagram, compared ordinally; NullEditor keeps it out of the
        /// editor.
        /// </summary>
        private String? _diagramObject;
		[NullEditor]
		public String? DiagramObject{
			get { return GetValue(ref _diagramObject); }
			set
			{
				if (string.Equals(_diagramObject, value, StringComparison.Ordinal)) return;
				var old = DiagramObject;
				SetValue(ref _diagramObject, value);
				OnPropertyChanged(nameof(DiagramObject), old, DiagramObject);
			}
		}

        private String? _description;
        [TextBoxEditor(Visible = Visible.Hidden)]
        [EditorSequence(1)]
        public String? Description{
            get { return GetValue(ref _description); }
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var old = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), old, Description);
            }
        }

		private QuoteTakeOffDimensions _dimensions;
		[EditorSequence(2)]
		[RequiredColumn]
		[DimensionsEditor(typeof(QuoteTakeOffDimensions), AllowEditingUnit = true)]
		public override QuoteTakeOffDimensions Dimensions{
			get { return GetValue(ref _dimensions); }
			set
			{
				// Static Equals is true for the same instance or two nulls and otherwise uses
				// QuoteTakeOffDimensions' own Equals, so whether a separate but matching object
				// raises a change depends on that type.
				if (Equals(_dimensions, value)) return;
				var old = Dimensions;
				SetValue(ref _dimensions, value);
				OnPropertyChanged(nameof(Dimensions), old, Dimensions);
			}
		}

		private QuoteTakeOffFactorLink? _factor; //nullable because Entity Equals checks equality to NULL
		[EditorSequence(3)]
		public QuoteTakeOffFactorLink? Factor{
			get { return GetValue(ref _factor); }
			set
			{
				if (Equals(_factor, value)) return;
				var old = Factor;
				SetValue(ref _factor, value);
				OnPropertyChanged(nameof(Factor), old, Factor);
			}
		}

        private Int64 _sequence;
        /// <summary>
        /// Order value for ISequenceable; NullEditor keeps it out of the editor.
        /// </summary>
        [NullEditor]
        public Int64 Sequence
        {
            get { return GetValue(ref _sequence); }
            set
            {
                if (_sequence == value) return;
                var old = Sequence;
                SetValue(ref _sequence, value);
                OnPropertyChanged(nameof(Sequence), old, Sequence);
            }
        }
    }
}
