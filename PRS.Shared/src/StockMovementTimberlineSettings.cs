/*
 * Settings for the stock-movement Timberline poster, including a default script whose Module
 * methods match the names the poster invokes.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Scripting;
using ObmeLor.Poster;
using ObmeLor.Poster.Timberline;

namespace PRS.Shared
{
    public class StockMovementTimberlineSettings : TimberlinePosterSettings<StockMovement>
    {
        /// <summary>
        /// StockTakeGL is the fallback account used when a product's SellGL code is blank.
        /// </summary>
        [TextBoxEditor]
        public string StockTakeGL { get; set; }

        /// <summary>
        /// On by default, so lines with a blank credit account are dropped from the export.
        /// </summary>
        public bool IgnoreMovementsWithNoPurchaseGL { get; set; } = true;

        [CheckBoxEditor]
        public bool IgnoreNetZeroTransfers { get; set; }

        /// <summary>
        /// Each default hook either returns true or does nothing, so every line passes until the
        /// script is edited.
        /// </summary>
        protected override string DefaultScript() => """

using PRS.Shared;
using ObmeLor.Core;
using System.Collections.Generic;

public class Module
{
    public void BeforePost(IDataModel<StockMovement> model)
    {
        // Perform pre-processing
    }

    public bool ProcessDirectCostLine(IDataModel<StockMovement> model, StockMovement stockMovement, StockMovementTimberlineDirectCost line)
    {
        // Do extra processing for a direct cost line; return false to fail this movement
        return true;
    }

    public bool ProcessGLLine(IDataModel<StockMovement> model, StockMovement stockMovement, StockMovementTimberlineGL line)
    {
        // Do extra processing for a GL line; return false to fail this movement
        return true;
    }

    public void AfterPost(IDataModel<StockMovement> model)
    {
        // Perform post-processing
    }
}
""";
    }
}
