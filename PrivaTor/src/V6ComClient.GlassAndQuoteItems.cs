using System;
using System.Collections.Generic;
using PrivaTor.Integrations.V6;
using V6;
using Selnoto.Classes;
using ObmeLor.Core;
using System.Security.Cryptography;

namespace PrivaTor
{
    /// <summary>
    /// Implementation of <see cref="IV6Client"/> that talks to the installed V6 Quotes
    /// application over COM.
    /// </summary>
    public partial class V6ComClient : IV6Client, IDisposable
    {
        /// <summary>
        /// Builds one V6Glass per fill line of each quote item. Items whose fill list cannot be
        /// read are logged and left out, so the result may be short or empty but is never null.
        /// </summary>
        private List<V6Glass> GetGlass(List<object> quoteItems)
        {
            List<V6Glass> glasses = new List<V6Glass>();
            foreach (dynamic quoteItem in quoteItems)
            {
                // One malformed or surprising entry must not forfeit every other
                // panel on the quote - skip it and carry on.
                try
                {
                    var glassfillList = quoteItem.BOMFillList;
                    for (int i = 0; i < (int)glassfillList.Count; i++)
                    {
                        var glassFill = glassfillList.item[i];
                        // A null fill code becomes an empty string, so Code and Description are
                        // never null.
                        var fillCode = glassFill.FillCode ?? "";
                        var newGlass = new V6Glass();
                        newGlass.Code = fillCode;
                        newGlass.Description = fillCode;
                        newGlass.Treatment = "";
                        // Height and width are both scaled by the glass measurement setting, so the
                        // two dimensions are in the same units.
                        newGlass.Height = glassFill.Height * GetScale(Settings.GlassMeasurement);
                        newGlass.Width = glassFill.Width * GetScale(Settings.GlassMeasurement);
                        newGlass.Location = "";
                        newGlass.Quantity = glassFill.Quantity;
                        newGlass.Cost = glassFill.Cost;
                        glasses.Add(newGlass);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Send(LogType.Error, "",
                        $"V6ComClient.GetGlass: skipping item — {Describe(ex)}");
                }
            }
            return glasses;
        }

        /// <summary>
        /// Loads the line items of a single V6 quote. Returns an empty list if the
        /// quote cannot be read; the quote is always released afterwards.
        /// </summary>
        public List<PrivaTor.Integrations.V6.V6QuoteItem> GetQuoteItems(int quoteId)
        {
            // Declared outside the try so the finally block can reach it; it stays null if
            // LoadQuote throws.
            ComObject<V6.Quote>? quote = null;
            try
            {
                quote = LoadQuote(quoteId);
                return GetQuoteItemsFromQuote(quote, quoteId);
            }
            catch (Exception ex)
            {
                Logger.Send(
                    LogType.Error,
                    "",
                    $"V6ComClient.GetQuoteItems failed: {Describe(ex)}\n{ex.StackTrace}");
                // Callers get an empty list instead of an exception when the quote cannot be read.
                return new List<PrivaTor.Integrations.V6.V6QuoteItem>();
            }
            finally
            {
                // Runs on success and failure alike, and also when quote is still null.
                SafeRelease(quote);
            }
        }
    }
}
