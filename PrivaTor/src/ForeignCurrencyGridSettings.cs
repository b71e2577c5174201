/*
 * Holds the currency grid's configuration: global settings shared by every user, with editor
 * attributes setting the field order, and per-user preferences that keep the selected grid
 * filters.
 */
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Tools;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Configuration;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{
    public class ForeignCurrencyGridSettings : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>
        /// An empty ApiKey hides the Update button and the Identifier editor.
        /// </summary>
        [TextBoxEditor]
        [EditorSequence(1)]
        public string ApiKey { get; set; } = "";
        
        [TextBoxEditor]
        [EditorSequence(2)]
        public string BaseCurrency { get; set; } = "AUD";

        /// <summary>
        /// Digits sets the decimal places of the ExchangeRate editor.
        /// </summary>
        [IntegerEditor]
        [EditorSequence(3)]
        public int Digits { get; set; } = 4;

    }

    public class ForeignCurrencyGridPreferences : BaseObject, IUserConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();
    }
}
