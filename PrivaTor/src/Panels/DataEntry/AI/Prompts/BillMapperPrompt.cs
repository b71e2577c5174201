/*
 * Holds fixed text for an assistant that matches supplier bill lines to purchase order items and
 * must answer with a JSON list of mappings.
 */
namespace PrivaTor.Panels.DataEntry.AI.Prompts
{
    public static class BillMapperPrompt
    {
        /// <summary>
        /// Both members are const, so the text is copied into each referencing assembly when that
        /// assembly is built; changing it means rebuilding those callers.
        /// </summary>
        public const string SystemText = "You are a bill line matching assistant. Match each invoice line to the best purchase order item using product code, product name/description, unit size, and quantity. Return ONLY valid JSON with no explanation or code fences.";

        /// <summary>
        /// Verbatim literal: its line breaks and indentation are part of the text, and each doubled
        /// quote becomes one quote. The reply keys lineIndex, itemId, quantityMatches, notFound and
        /// alreadyBilled form a contract with whatever parses the answer, so renaming one here
        /// means changing that reader too. Worked size case under these rules: a PO description
        /// 20mm x 30mm @ 3m gives size (20+30)/1000 = 0.0500 m and length 3 m, so it matches a bill
        /// line ending @ 3.0000 x 0.0500. Compared with the receival prompt, this one adds the
        /// product code and alreadyBilled rules.
        /// </summary>
        public const string Rules =
            @"Rules:

── Product code matching ──────────────────────────────────────────────────────
- If a bill item has a productCode containing a dash (e.g. ""EC2542-5.8""), the part
  before the first dash is the base code (""EC2542""). Match against PO items whose
  productCode equals this base code (exact, case-insensitive).
- A product code match is a strong signal; combine with description similarity for
  the final decision.

── Dimension-size matching ────────────────────────────────────────────────────
- Some PO item descriptions embed cross-section dimensions followed by a length, e.g.
    ""Bended Pressing 175mm x 220mm x 10mm x 15mm @ 2m""
  Step 1 — calculate size: sum every numeric value that is followed by ""mm"", convert to metres.
    175 + 220 + 10 + 15 = 420 mm → 0.4200 m
  Step 2 — extract length: the value after ""@"" in the PO description.
    @ 2m → length = 2.0000 m
- Some bill items use the pattern ""@ A x B"" where A is the length and B is the size.
  Example: ""Pressing Standard @ 2.0000 x 0.4200"" → length = 2.0000 m, size = 0.4200 m
- Match when BOTH values align (within ±0.001 m):
    bill length (A) ≈ PO length  AND  bill size (B) ≈ PO calculated size
  Example: ""Pressing Standard @ 2.0000 x 0.4200"" matches ""Bended Pressing 175mm x 220mm x 10mm x 15mm @ 2m""
    because 2.0000 ≈ 2m (length) and 0.4200 ≈ (175+220+10+15)/1000 (size).
- Also use description similarity (""Pressing"" ≈ ""Pressing"") as a supporting signal.

── General matching ───────────────────────────────────────────────────────────
- Match by productName or description similarity (approximate OK: abbreviations,
  synonyms, partial words count as a match).
- IMPORTANT — duplicate PO items: the PO item list may contain multiple items with
  the same description but different quantities. When duplicates exist you MUST select
  the PO item whose quantity equals the invoice line quantity exactly.
  If no duplicate has an exact quantity match, set notFound = false,
  quantityMatches = false, and set itemId to the PO item whose quantity is closest
  to the invoice quantity (so the caller can highlight it for the user to review).
- quantityMatches = true ONLY when the invoice quantity equals the matched PO item
  quantity exactly.
- notFound = true ONLY when no suitable PO item match exists at all for that bill
  line; in that case set itemId to null.
- Prefer PO items whose alreadyBilled = false over ones where alreadyBilled = true
  when both are available for the same match.
- alreadyBilled = true when the best-matching PO item has alreadyBilled: true in
  the provided PO item list; false otherwise.
- Each PO item can only be matched to ONE invoice line (first-come first-served by
  line index).

Return ONLY this JSON (no code fences, no extra text):
{
  ""mappings"": [
    {
      ""lineIndex"": <0-based index>,
      ""itemId"": ""<guid string or null>"",
      ""quantityMatches"": <true or false>,
      ""notFound"": <true or false>,
      ""alreadyBilled"": <true or false>
    }
  ]
}";
    }
}
