using Microsoft.Extensions.AI;
using PrivaTor.Panels.DataEntry.AI;
using Xunit;

namespace PrivaTor.Modules.Tests;

/// <summary>
/// AI data entry: a supplier's document goes to the chat model with the registered document types'
/// prompt, and the model's JSON answer becomes the typed extraction the bill handler fills in.
/// </summary>
public class AiDataEntryTests
{
    /// <summary>A chat service that answers every request with one fixed text, keeping what it was sent.</summary>
    private sealed class AnsweringChatClient(string answer) : IChatClient
    {
        /// <summary>
        /// Messages from every request pile up here in arrival order, so the test reads index 0 as
        /// the system prompt and index 1 as the message carrying the document.
        /// </summary>
        public List<ChatMessage> Sent { get; } = new();

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            Sent.AddRange(messages);
            // The answer goes back word for word, code fence included, so the parser must find the
            // JSON inside it.
            return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, answer)));
        }

        /// <summary>
        /// Throwing here makes the test fail if extraction streams instead of asking for a single
        /// response.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        public void Dispose() { }
    }

    /// <summary>A service that has no model loaded: every request fails.</summary>
    private sealed class NoModelChatClient : IChatClient
    {
        /// <summary>
        /// Both paths throw, so the extractor meets the failure whichever call it makes.
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("model 'qwen3-vl:30b' not found");

        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            throw new HttpRequestException("model 'qwen3-vl:30b' not found");

        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        public void Dispose() { }
    }

    [Fact]
    public async Task ABillAnswerBecomesABillExtraction()
    {
        var taxCode = Guid.NewGuid();
        // The raw string uses $$, so single braces stay literal JSON and only {{taxCode}} is
        // filled in. The answer has a lowercase type and a quoted quantity, which the asserts
        // below expect as "Bill" and 4.
        var client = new AnsweringChatClient($$"""
            ```json
            { "type": "bill", "supplierNames": ["Acme"], "number": "INV-7", "billDate": "2025-03-15",
              "paymentTermFound": false, "paymentDate": null, "purchaseOrderNumber": "123456",
              "taxCodeId": "{{taxCode}}",
              "lines": [ { "description": "Bracket", "productCode": "B1", "quantity": "4", "tax": 1.5, "total": 15 } ] }
            ```
            """);
        var context = LlmDocumentExtractor.BuildTaxCodeContext([new TaxCodeInfo(taxCode, "GST", "Goods and services", 10)]);

        // The bytes are not a real PDF, yet the media type is expected to be application/pdf, so
        // it has to come from the file name.
        var result = await new LlmDocumentExtractor(client).ExtractAsync([1, 2, 3], "invoice.pdf", default, context);

        var bill = Assert.IsType<BillDocumentExtractionResult>(result);
        Assert.Equal("Bill", bill.Type);
        Assert.Equal("INV-7", bill.Number);
        Assert.Equal(new DateTime(2025, 3, 15), bill.BillDate);
        Assert.Equal("123456", bill.PurchaseOrderNumber);
        Assert.Equal(taxCode, bill.TaxCodeId);
        Assert.Equal(4, Assert.Single(bill.Lines).Quantity);
        // The model got the registered types' prompt, the tax codes and the document itself.
        Assert.Contains("Tax Invoice or Bill", client.Sent[0].Text);
        Assert.Contains(taxCode.ToString(), client.Sent[1].Text);
        Assert.Equal("application/pdf", Assert.Single(client.Sent[1].Contents.OfType<DataContent>()).MediaType);
    }

    [Fact]
    public async Task UnreadableAnswersAndMissingModelsGiveNoData()
    {
        Assert.False(LlmDocumentExtractor.IsExtractionSupported("notes.docx"));
        // A type outside the registered ones and a prose answer both come back as Unknown rather
        // than an error.
        Assert.Equal(DocumentExtractionResult.Unknown, LlmDocumentExtractor.Parse("""{ "type": "Quote" }""").Type);
        Assert.Equal(DocumentExtractionResult.Unknown, LlmDocumentExtractor.Parse("I could not read this document.").Type);

        var extractor = new LlmDocumentExtractor(new NoModelChatClient());
        // A missing model is expected to give Unknown and a null reply, not an exception.
        Assert.Equal(DocumentExtractionResult.Unknown, (await extractor.ExtractAsync([1], "scan.png")).Type);
        Assert.Null(await extractor.CallAsync("system", "user"));
    }
}
