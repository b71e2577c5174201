/*
 * Reads quote items out of a V6 quote COM object and runs a configured V6 design report for one
 * quote item into a PDF. RunDesignReport first checks that the report path from Settings is set
 * and exists. It then builds ten positional parameters from the Settings.ReportParameters mapping
 * and the item's quote and item fields, asks a newly made V6 Application to write the PDF, and
 * releases the application afterwards. Every failure returns false with a message in errorMessage
 * that is also sent to Logger. Str and Int read named fields from a dynamic object, giving an
 * empty string or zero for null values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selnoto.Classes;
using ObmeLor.Core;
using Microsoft.Win32;
using PrivaTor.Integrations.V6;
using V6;

namespace PrivaTor
{
    /// <summary>
    /// V6 integration over its COM Automation (IDispatch) surface.
    /// </summary>
    public partial class V6ComClient : IV6Client, IDisposable
    {
        /// <summary>
        /// Builds one V6QuoteItem per entry of the quote's ItemList, stamping each with the quoteId
        /// passed in and the quote's number, prefix and suffix.
        /// </summary>
        private static List<V6QuoteItem> GetQuoteItemsFromQuote(ComObject<V6.Quote> quote, int quoteId)
        {
            var result = new List<V6QuoteItem>();

            // Quote-level values are read once, outside the loop, and copied into every item; a
            // null prefix or suffix becomes an empty string, while QuoteNum is taken as is.
            var quoteNum = quote.Instance.QuoteNum;
            var quoteNumPref = quote.Instance.QuoteNumPref ?? "";
            var quoteNumSuff = quote.Instance.QuoteNumSuff ?? "";

            var quoteItems = quote.Instance.ItemList;
            // Count is read once, and items are then fetched by index from 0 to Count-1.
            var count = quoteItems.Count;
            for (var index = 0; index < count; index++)
            {
                var quoteItem = quoteItems[index];
                result.Add(
                    new V6QuoteItem()
                    {
                        ID = (int)quoteItem.Id,
                        ItemNumber = (int)quoteItem.ItemNumber,
                        CustRef = (string)quoteItem.CustRef ?? "",
                        Description = (string)quoteItem.Descr ?? "",
                        Quantity = (int)Math.Round(Convert.ToDouble(quoteItem.Qty)),
                        QuoteID = quoteId,
                        QuoteNum = quoteNum,
                        QuoteNumPrefix = quoteNumPref,
                        QuoteNumSuffix = quoteNumSuff
                    }
                );
            }

            return result;
        }

        /// <summary>
        /// Runs a V6 design report against a quote item by calling
        /// <c>V6.Application.RunQuickReportToPDF</c>. The report file is taken from
        /// <see cref="V6Settings.DesignReport"/>.
        /// </summary>
        public bool RunDesignReport(V6QuoteItem quoteItem, string outputPath, out string errorMessage)
        {
            // Set up front so the out value is empty on the success path.
            errorMessage = "";

            var reportPath = Settings.DesignReport;
            if (String.IsNullOrWhiteSpace(reportPath))
            {
                errorMessage = "No V6 design report has been configured.";
                Logger.Send(LogType.Error, "", $"V6ComClient.RunDesignReport: {errorMessage}");
                return false;
            }

            // Both configuration checks run before any COM object is created, so a missing or
            // unconfigured report never starts V6.
            if (!File.Exists(reportPath))
            {
                errorMessage = $"The V6 report file '{reportPath}' could not be found.";
                Logger.Send(LogType.Error, "", $"V6ComClient.RunDesignReport: {errorMessage}");
                return false;
            }

            // Starts null so the finally block can pass it to SafeRelease even when building the
            // parameters or creating the application throws.
            ComObject<Application> app = null;
            try
            {
                var reportParameters = BuildReportParameters(quoteItem);

                app = V6ComObjectFactory.MakeApplication();
                // Each parameter is logged with its slot number before the call, so a report run
                // can be matched to the values it received.
                for (int i = 0; i < reportParameters.Length; i++)
                    Logger.Send(LogType.Information, "", $"V6ComClient.RunDesignReport: aParams({i}) = {reportParameters[i]}");
                Logger.Send(LogType.Information, "", $"V6ComClient.RunDesignReport: RunQuickReportToPDF({reportPath}) -> {outputPath}");

                var success = app.Instance.RunQuickReportToPDF(
                    reportPath,
                    "",
                    reportParameters,
                    outputPath,
                    false
                    );

                if (!success)
                {
                    errorMessage = $"V6 reported a failure while running '{reportPath}'.";
                    Logger.Send(LogType.Error, "", $"V6ComClient.RunDesignReport: {errorMessage}");
                    return false;
                }

                // A true result alone is not taken as proof of success; the PDF must also exist at
                // outputPath.
                if (!File.Exists(outputPath))
                {
                    errorMessage = $"V6 report '{reportPath}' did not produce a file at {outputPath}.";
                    Logger.Send(LogType.Error, "", $"V6ComClient.RunDesignReport: {errorMessage}");
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"V6 report '{reportPath}' failed: {Describe(e)}";
                Logger.Send(LogType.Error, "", $"V6ComClient.RunDesignReport: {errorMessage}\n{e.StackTrace}");
                return false;
            }
            finally
            {
                // Runs on every exit from the try, whether it succeeds, fails or throws, so the
                // application object is handed to SafeRelease once per call.
                SafeRelease(app);
            }
        }

        private double GetScale(V6Measurement scale)
        {
            // Inches give 0.0254 regardless of the profile setting; otherwise the factor is 25.4
            // when the passed measurement is millimetres and 1.0 when it is not.
            if (scale == V6Measurement.Inches)
                return 0.0254;
            return scale == V6Measurement.Millimeters
                ? 25.4
                : 1.0;
        }

        /// <summary>
        /// Builds the ten report parameters from the configured
        /// <see cref="V6Settings.ReportParameters"/> mapping, in order. Every entry of the returned
        /// array is fed to <c>RunQuickReportToPDF</c>: an unconfigured slot, or one whose source is
        /// "Blank", is passed as an empty string.
        /// </summary>
        private object[] BuildReportParameters(V6QuoteItem quoteItem)
        {
            // Always exactly ten slots: with three mappings, slots 3 to 9 become empty strings,
            // and mapping entries past the tenth are ignored.
            var result = new object[10];
            var mappings = Settings.ReportParameters;
            for (int index = 0; index < 10; index++)
            {
                V6ReportParameter mapping = (mappings != null && index < mappings.Length) ? mappings[index] : null;

                if (mapping == null)
                {
                    result[index] = "";
                    continue;
                }

                switch (mapping.Source)
                {
                    case V6ReportParameterSource.Blank:
                        result[index] = "";
                        break;
                    case V6ReportParameterSource.Fixed:
                        // A Fixed mapping with a null Value still yields an empty string rather
                        // than null.
                        result[index] = mapping.Value ?? "";
                        break;
                    case V6ReportParameterSource.QuotePrefix:
                        result[index] = quoteItem.QuoteNumPrefix;
                        break;
                    case V6ReportParameterSource.QuoteNumber:
                        result[index] = quoteItem.QuoteNum;
                        break;
                    case V6ReportParameterSource.QuoteSuffix:
                        result[index] = quoteItem.QuoteNumSuffix;
                        break;
                    case V6ReportParameterSource.QuoteItemID:
                        // Unlike the other sources, this puts a boxed int rather than a string
                        // into the array.
                        result[index] = quoteItem.ID;
                        break;
                    default:
                        result[index] = "";
                        break;
                }
            }
            return result;
        }

        private static string Str(dynamic q, string name) => q.Fields[name]?.ToString() ?? string.Empty;

        private static int Int(dynamic q, string name)
        {
            var v = q.Fields[name];
            // A null field gives 0; otherwise Convert.ToInt32 does the conversion, so a
            // non-numeric value throws rather than defaulting.
            return v == null ? 0 : Convert.ToInt32(v);
        }
    }
}
