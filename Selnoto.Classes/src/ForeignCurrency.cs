/*
 * Declares the ForeignCurrency entity, which holds a code, description, ISO identifier, display
 * symbol, exchange rate and active flag. It also declares ForeignCurrencyLink, which lets other
 * records reference a currency and carries copies of the same fields. Captions rename Identifier,
 * Symbol and ExchangeRate in the editor to ISO Code, Display and Rate.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ForeignCurrency : Entity, IRemotable, IPersistent, IForeignCurrency, ILicense<CoreLicense>
    {
        private string _code;
        /// <summary>
        /// The unique code is marked Editable.Enabled but Visible.Hidden.
        /// </summary>
        [UniqueCodeEditor( Visible = Visible.Hidden, Editable = Editable.Enabled)]
        [EditorSequence( 1 )]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        private string _description;
        [TextBoxEditor]
        [EditorSequence( 2 )]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        private string _identifier;
        [Caption("ISO Code")]
        [TextBoxEditor( Visible = Visible.Optional, Width = 150 )]
        [EditorSequence( 3 )]
        public string Identifier { get => GetValue(ref _identifier); set => SetValue(ref _identifier, value); }

        private string _symbol;
        [Caption("Display")]
        [TextBoxEditor( Width = 150 )]
        [EditorSequence( 4 )]
        public string Symbol { get => GetValue(ref _symbol); set => SetValue(ref _symbol, value); }

        private double _exchangeRate;
        [Caption("Rate")]
        [DoubleEditor(Digits = 4)]
        [EditorSequence( 4 )]
        public double ExchangeRate { get => GetValue(ref _exchangeRate); set => SetValue(ref _exchangeRate, value); }

        private bool _active;
        [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(5)]
        public bool Active { get => GetValue(ref _active); set => SetValue(ref _active, value); }
    }

    /// <summary>
    /// Unlike the other link classes here, this link also implements IRemotable and IPersistent,
    /// and it marks ID, Symbol and ExchangeRate with RequiredColumn.
    /// </summary>
    public class ForeignCurrencyLink : EntityLink<ForeignCurrency>, IForeignCurrency, IRemotable, IPersistent
    {
        private Guid _id;
        [RequiredColumn]
        [CodePopupEditor( typeof( ForeignCurrency ))]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        private string _code;
        [CodeEditor( Visible = Visible.Hidden, Editable = Editable.Hidden )]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        private string _description;
        [TextBoxEditor( Visible = Visible.Optional, Editable = Editable.Hidden )]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        private string _identifier;
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Identifier { get => GetValue(ref _identifier); set => SetValue(ref _identifier, value); }
        
        private string _symbol;
        /// <summary>
        /// Symbol is the one link field that has an EditorSequence and no Editable.Hidden setting,
        /// while Code, Description, Identifier and ExchangeRate are all marked Editable.Hidden.
        /// </summary>
        [RequiredColumn]
        [TextBoxEditor( Width = 150 )]
        [EditorSequence( 4 )]
        public string Symbol { get => GetValue(ref _symbol); set => SetValue(ref _symbol, value); }

        private double _exchangeRate;
        [RequiredColumn]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public double ExchangeRate { get => GetValue(ref _exchangeRate); set => SetValue(ref _exchangeRate, value); }

        /// <summary>
        /// Active uses a CheckBoxEditor with no visibility or editability settings, unlike the
        /// entity's Active, which sets them explicitly.
        /// </summary>
        private bool _active;
        [CheckBoxEditor]
        public bool Active { get => GetValue(ref _active); set => SetValue(ref _active, value); }
    }
}
