/*
 * Defines the link a cost sheet line holds to a quote proposal: the ID that picks the proposal,
 * plus its quote, date, description, tax code, totals, default flag and sequence. Every field but
 * ID and TaxCode has a hidden, disabled or null editor, so the proposal is chosen through the ID's
 * lookup editor. Each setter returns early on an equal value. Otherwise it stores the value and
 * raises a change with the old and new values read through the getter.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{

	public class QuoteProposalLink : EntityLink<QuoteProposal>, IQuoteProposal, ISequenceable
	{
        private Guid _id;
        /// <summary>
        /// Picking a proposal in the lookup editor sets this ID; the override is what attaches that
        /// editor to the base link's identifier.
        /// </summary>
        [LookupEditor(typeof(QuoteProposal))]
		override public Guid ID{
			get { return GetValue(ref _id); }
			set
			{
				if (_id == value) return;
				var old = ID;
				SetValue(ref _id, value);
				OnPropertyChanged(nameof(ID), old, ID);
			}
		}

        private QuoteLink? _quote; //nullable because Entity Equals checks equality to NULL
		[NullEditor]
		public QuoteLink? Quote{
			get { return GetValue(ref _quote); }
			set
			{
				if (Equals(_quote, value)) return;
				var old = Quote;
				SetValue(ref _quote, value);
				OnPropertyChanged(nameof(Quote), old, Quote);
			}
		}

        private DateTime _date;
        [DateEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
		public DateTime Date{
			get { return GetValue(ref _date); }
			set
			{
				// DateTime equality compares ticks only, so a value with the same ticks but a
				// different Kind counts as unchanged and raises no event.
				if (DateTime.Equals(_date, value)) return;
				var old = Date;
				SetValue(ref _date, value);
				OnPropertyChanged(nameof(Date), old, Date);
			}
		}

        private string _description;
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
		public string Description{
			get { return GetValue(ref _description); }
			set
			{
				// Ordinal comparison is case-sensitive: changing only the case, such as "Labour"
				// to "labour", counts as a change.
				if (string.Equals(_description, value, StringComparison.Ordinal)) return;
				var old = Description;
				SetValue(ref _description, value);
				OnPropertyChanged(nameof(Description), old, Description);
			}
		}

        private TaxCodeLink? _taxCode; //nullable because Entity Equals checks equality to NULL
		public TaxCodeLink? TaxCode{
			get { return GetValue(ref _taxCode); }
			set
			{
				if (Equals(_taxCode, value)) return;
				var old = TaxCode;
				SetValue(ref _taxCode, value);
				OnPropertyChanged(nameof(TaxCode), old, TaxCode);
			}
		}

        private double _exTax;
        /// <summary>
        /// Editable.Hidden keeps these totals out of editing, while Summary.Sum still totals them
        /// wherever the column is shown.
        /// </summary>
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
		public double ExTax{
			get { return GetValue(ref _exTax); }
			set
			{
				if (_exTax == value) return;
				var old = ExTax;
				SetValue(ref _exTax, value);
				OnPropertyChanged(nameof(ExTax), old, ExTax);
			}
		}

        private double _tax;
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
		public double Tax{
			get { return GetValue(ref _tax); }
			set
			{
				if (_tax == value) return;
				var old = Tax;
				SetValue(ref _tax, value);
				OnPropertyChanged(nameof(Tax), old, Tax);
			}
		}

        private double _incTax;
        [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Hidden, Summary = Summary.Sum)]
		public double IncTax{
			get { return GetValue(ref _incTax); }
			set
			{
				if (_incTax == value) return;
				var old = IncTax;
				SetValue(ref _incTax, value);
				OnPropertyChanged(nameof(IncTax), old, IncTax);
			}
		}

        private bool _default;
        /// <summary>
        /// Shown only as an optional column and never editable through this link.
        /// </summary>
        [CheckBoxEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
        public bool Default
        {
            get { return GetValue(ref _default); }
            set
            {
                if (_default == value) return;
                var old = Default;
                SetValue(ref _default, value);
                OnPropertyChanged(nameof(Default), old, Default);
            }
        }

        private long _sequence;
        [NullEditor]
        public long Sequence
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
