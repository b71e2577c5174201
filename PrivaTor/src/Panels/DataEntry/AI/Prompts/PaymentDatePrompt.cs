/*
 * Holds fixed text that asks an assistant to turn a payment term and an invoice date into a due
 * date.
 */
namespace PrivaTor.Panels.DataEntry.AI.Prompts
{
    public static class PaymentDatePrompt
    {
        /// <summary>
        /// The reply is text, either yyyy-MM-dd or the literal word null, so a reader must check
        /// for that word before parsing.
        /// </summary>
        public const string SystemText = "You are a payment due date calculator. Given a payment term and an invoice date, calculate the payment due date. Return ONLY a date in yyyy-MM-dd format, or the word null if you cannot calculate it. No explanation, no extra text.";

        /// <summary>
        /// For example, day 10 of a 30-day month under EOM + 5 days gives day 5 of the next month.
        /// </summary>
        public const string Rules =
            @"Rules:
- Calculate the payment due date from the payment term + invoice date.
- Common patterns:
    ""Net N days""         → invoiceDate + N days
    ""EOM""                → last day of the invoice month
    ""EOM + N days""       → last day of the invoice month + N days
    ""EOM + N months""     → last day of the invoice month + N months
    ""Due on Receipt""     → same as invoiceDate
- Use the description if it is clear; use the calculation rule as a secondary guide.
- Return ONLY yyyy-MM-dd, or null if the due date cannot be determined.";
    }
}
