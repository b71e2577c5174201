/*
 * Holds fixed text for an assistant that matches delivery note lines to purchase order items and
 * must answer with a JSON list of mappings.
 */
namespace PrivaTor.Panels.DataEntry.AI.Prompts
{
    public static class ReceivalMapperPrompt
    {
        public const string SystemText = "You are a delivery note matching assistant. Match each delivery line to the best purchase order item using product name/description, unit size, and quantity. Return ONLY valid JSON with no explanation or code fences.";

        /// <summary>
        /// Verbatim literal, so line breaks and doubled quotes are kept as written. The reply shape
        /// is the bill prompt's without alreadyBilled, and there is no product code or dimension
        /// rule. The keys lineIndex, itemId, quantityMatches and notFound must stay in step with
        /// the code that reads the answer.
        /// </summary>
        public const string Rules =
            @"Rules:
- Match primarily by productName or description similarity (approximate OK: abbreviations, synonyms, partial words count as a match)
- IMPORTANT — duplicate PO items: the PO item list may contain multiple items with the same description but different quantities.
  When duplicates exist you MUST select the PO item whose quantity equals the delivery line quantity exactly.
  If no duplicate has an exact quantity match, set notFound = false, quantityMatches = false, and set itemId to the
  PO item whose quantity is closest to the delivery line quantity (so the caller can highlight it for the user to review).
- quantityMatches = true ONLY when the delivery line quantity equals the matched PO item quantity exactly
- notFound = true ONLY when no suitable PO item match exists at all for that line (no description match); in that case set itemId to null
- Each PO item can only be matched to ONE delivery line (first-come first-served by line index)

Return ONLY this JSON (no code fences, no extra text):
{
  ""mappings"": [
    {
      ""lineIndex"": <0-based index>,
      ""itemId"": ""<guid string or null>"",
      ""quantityMatches"": <true or false>,
      ""notFound"": <true or false>
    }
  ]
}";
    }
}
