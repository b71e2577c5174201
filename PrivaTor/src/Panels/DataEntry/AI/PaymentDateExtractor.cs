/*
 * Asks a language model for an invoice's payment due date, given a payment term and the invoice
 * date, and turns its one-line reply into a DateTime or null. The constructor captures the term
 * fields and the date. ResolveAsync skips the call entirely when both the term description and the
 * calculation rule are blank, sends BuildUserMessage, and accepts the reply only if it parses as a
 * date. A blank reply or the word null yields null, and any other unparseable reply is logged and
 * also yields null.
 */
using System;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace PrivaTor.Panels.DataEntry.AI;

public class PaymentDateExtractor
{
    private readonly string _termCode;
    private readonly string _termDescription;
    private readonly string _termCalculation;
    private readonly DateTime _invoiceDate;

    public PaymentDateExtractor(string termCode, string termDescription, string termCalculation, DateTime invoiceDate)
    {
        _termCode        = termCode;
        _termDescription = termDescription;
        _termCalculation = termCalculation;
        _invoiceDate     = invoiceDate;
    }

    /// <summary>
    /// Calculates the due date from the payment term and invoice date via AI.
    /// Returns null if the term cannot be interpreted or the AI is unavailable.
    /// </summary>
    public async Task<DateTime?> ResolveAsync(System.Threading.CancellationToken ct = default)
    {
        // A term code alone is not treated as enough to work from, so no model call is made in
        // that case.
        if (string.IsNullOrWhiteSpace(_termDescription) && string.IsNullOrWhiteSpace(_termCalculation))
            return null;

        var raw = await LlmDocumentExtractor.Create().CallAsync(
            systemPrompt:
                "You are a payment due date calculator. " +
                "Given a payment term and an invoice date, calculate the payment due date. " +
                "Return ONLY a date in yyyy-MM-dd format, or the word null if you cannot calculate it. " +
                "No explanation, no extra text.",
            userMessage: BuildUserMessage(),
            ct: ct);

        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Surrounding whitespace and quote characters are stripped, so a reply of "null" in quotes
        // is still recognised as null, and a quoted date still parses.
        var trimmed = raw.Trim().Trim('"');
        if (trimmed.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;

        // This overload parses with the current culture. The requested yyyy-MM-dd form is
        // accepted, but a reply in another layout would be read by local conventions.
        if (DateTime.TryParse(trimmed, out var result))
            return result;

        Logger.Send(LogType.Error, "", $"PaymentDateExtractor: unexpected AI response '{raw}'");
        return null;
    }

    /// <summary>
    /// Every field is sent even when it is empty, so the model sees which parts of the term are
    /// blank. The listed patterns guide how the model reads descriptions such as EOM or Net N days.
    /// </summary>
    private string BuildUserMessage() =>
        $"Invoice date: {_invoiceDate:yyyy-MM-dd}\n" +
        $"Payment term code: {_termCode}\n" +
        $"Payment term description: {_termDescription}\n" +
        $"Payment term calculation rule: {_termCalculation}\n\n" +
        "Rules:\r\n" +
        "- Calculate the payment due date from the payment term + invoice date.\r\n" +
        "- Common patterns:\r\n" +
        "    \"Net N days\"         → invoiceDate + N days\r\n" +
        "    \"EOM\"                → last day of the invoice month\r\n" +
        "    \"EOM + N days\"       → last day of the invoice month + N days\r\n" +
        "    \"EOM + N months\"     → last day of the invoice month + N months\r\n" +
        "    \"Due on Receipt\"     → same as invoiceDate\r\n" +
        "- Use the description if it is clear; use the calculation rule as a secondary guide.\r\n" +
        "- Return ONLY yyyy-MM-dd, or null if the due date cannot be determined.";
}
