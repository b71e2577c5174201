/*
 * Wraps the Zoho Desk v1 REST API over a single shared HttpClient. Each public call checks its
 * IDs, builds a JSON body where one is needed, and goes through Send or Download, which attach an
 * OAuth access token and the orgId header. GetAccessToken exchanges the refresh token for an
 * access token and caches it in a static dictionary guarded by a static semaphore, so all
 * instances share both the cache and its refreshes. When a request gets a 401, the cached token is
 * dropped and the request is retried once. The synchronous methods block on their async versions
 * through Run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVOTO.Shared
{
    /// <summary>
    /// Exception raised for any Zoho Desk / Zoho Accounts failure.
    /// </summary>
    public class ZohoException : Exception
    {
        /// <summary>
        /// HTTP status code of the failing response, when known.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// statusCode stays null for failures that have no HTTP status, such as missing
        /// configuration or an error field inside a successful token reply.
        /// </summary>
        public ZohoException(string message, HttpStatusCode? statusCode = null, Exception? inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Minimal Zoho HttpClient service for the Zoho Desk v1 API. Handles the
    /// OAuth token lifecycle plus ticket, field, comment and attachment
    /// operations.
    ///
    /// Authentication uses a long-lived Zoho Accounts refresh token, which is
    /// exchanged for a short-lived access token that is cached for its lifetime.
    /// </summary>
    public class ZohoService
    {
        /// <summary>
        /// One client serves every instance and request; a request taking longer than 30 seconds is
        /// cancelled by HttpClient and surfaces as a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// With a capacity of one, this serialises every cache read, refresh and removal, across
        /// all instances.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Maps TokenCacheKey to an access token and its UTC expiry; an entry is removed only by
        /// InvalidateToken, and a refresh overwrites it.
        /// </summary>
        private static readonly Dictionary<string, (string Token, DateTime Expiry)> _tokenCache = new();

        public string AccountsDomain { get; set; } = "https://accounts.zoho.com.au";
        public string DeskDomain { get; set; } = "https://desk.zoho.com.au";

        private const string DEFAULT_CLIENT_ID = "YOUR_ZOHO_CLIENT_ID";
        private const string DEFAULT_CLIENT_SECRET = "YOUR_ZOHO_CLIENT_SECRET";
        public string ClientID { get; set; } = "YOUR_ZOHO_CLIENT_ID";
        public string ClientSecret { get; set; } = "YOUR_ZOHO_CLIENT_SECRET";

        /// <summary>
        /// Long-lived Zoho Accounts refresh token.
        /// </summary>
        public string RefreshToken { get; set; } = "";

        /// <summary>
        /// Zoho Desk organisation ID, sent as the orgId header on every request.
        /// </summary>
        public string OrganisationID { get; set; } = "";

        /// <summary>
        /// Instances that share the accounts domain, client ID and refresh token share one cached
        /// token; changing any of the three makes the instance use a different entry.
        /// </summary>
        private string TokenCacheKey => $"{AccountsDomain}|{ClientID}|{RefreshToken}";

        /// <summary>
        /// Returns a valid access token, refreshing it via the refresh token
        /// when the cached one is missing or about to expire.
        /// </summary>
        private async Task<string> GetAccessToken(CancellationToken cancellation)
        {
            // Checked before the lock is taken, so a missing refresh token fails at once instead
            // of waiting.
            if (string.IsNullOrWhiteSpace(RefreshToken))
                throw new ZohoException("Zoho RefreshToken has not been set.");

            var key = TokenCacheKey;

            await _tokenLock.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // A cached token is reused only while more than one minute of its life remains, so
                // a request does not start with a token about to expire; e.g. a token expiring in
                // 30 seconds is refreshed.
                if (_tokenCache.TryGetValue(key, out var cached) && cached.Expiry > DateTime.UtcNow.AddMinutes(1))
                    return cached.Token;

                // TrimEnd lets AccountsDomain be set with or without a trailing slash.
                var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{AccountsDomain.TrimEnd('/')}/oauth/v2/token");
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "refresh_token"),
                    new KeyValuePair<string, string>("client_id", ClientID),
                    new KeyValuePair<string, string>("client_secret", ClientSecret),
                    new KeyValuePair<string, string>("refresh_token", RefreshToken)
                });

                // The HTTP call runs while the lock is held, so concurrent callers wait for this
                // refresh and then find the new token in the cache instead of starting refreshes
                // of their own.
                var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                    throw new ZohoException($"Zoho authentication failed ({(int)response.StatusCode}): {body}",
                        response.StatusCode);

                // A successful status can still carry an error field, so the body is checked as
                // well; a blank or non-JSON body parses to null and ends at the missing
                // access_token error.
                var json = Parse(body);
                var error = json?["error"];
                if (error != null)
                    throw new ZohoException($"Zoho authentication failed: {error}");

                var token = json?["access_token"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(token))
                    throw new ZohoException($"Zoho authentication returned no access_token: {body}");

                // expires_in is read in seconds; when it is absent, the expiry defaults to 3600
                // seconds, i.e. one hour.
                var expiresIn = json?["expires_in"]?.GetValue<int>() ?? 3600;
                _tokenCache[key] = (token, DateTime.UtcNow.AddSeconds(expiresIn));

                return token;
            }
            finally
            {
                // Released in finally so that a failed refresh, an exception or a cancellation
                // cannot leave every later caller blocked.
                _tokenLock.Release();
            }
        }

        /// <summary>
        /// Drops the cached access token so the next request re-authenticates.
        /// </summary>
        public void InvalidateToken()
        {
            // Blocks the thread while it waits; Send and Download call this only after
            // GetAccessToken has released the lock.
            _tokenLock.Wait();
            try
            {
                // Removing a key that is not present does nothing, so invalidating twice is
                // harmless.
                _tokenCache.Remove(TokenCacheKey);
            }
            finally
            {
                _tokenLock.Release();
            }
        }

        private static JsonNode? Parse(string? body)
        {
            // Returns null for a blank or non-JSON body instead of throwing, so callers must treat
            // null as "no usable content".
            if (string.IsNullOrWhiteSpace(body))
                return null;

            try
            {
                return JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends an authenticated Desk request, returning the parsed JSON body
        /// (null when the response has no body). A 401 triggers a single token
        /// refresh and retry.
        /// </summary>
        private async Task<JsonNode?> Send(HttpMethod method, string path, JsonObject? content,
            CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(OrganisationID))
                throw new ZohoException("Zoho OrganisationID has not been set.");

            // attempt limits the 401 retry to one: the first 401 drops the token and loops, and a
            // second 401 falls through to the failure check and throws.
            var attempt = 0;
            while (true)
            {
                var token = await GetAccessToken(cancellation).ConfigureAwait(false);

                // Leading slashes are stripped from path, so "tickets/42" and "/tickets/42" build
                // the same URL.
                var request = new HttpRequestMessage(method,
                    $"{DeskDomain.TrimEnd('/')}/api/v1/{path.TrimStart('/')}");
                // The headers are added without validation, so the Zoho-oauthtoken scheme and the
                // custom orgId header are sent exactly as written.
                request.Headers.TryAddWithoutValidation("Authorization", $"Zoho-oauthtoken {token}");
                request.Headers.TryAddWithoutValidation("orgId", OrganisationID);

                // The request and its content are rebuilt on every pass of the loop, because an
                // HttpRequestMessage cannot be sent twice.
                if (content != null)
                    request.Content = new StringContent(content.ToJsonString(), Encoding.UTF8, "application/json");

                var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
                // The body is read before the status check so that a failure can include it in the
                // exception message.
                var responseBody = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    InvalidateToken();
                    attempt++;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    throw new ZohoException(
                        $"Zoho {method} {path} failed ({(int)response.StatusCode}): {responseBody}", response.StatusCode);

                // A successful response with an empty body, such as a 204, returns null.
                return Parse(responseBody);
            }
        }

        /// <summary>
        /// Downloads a (possibly large) binary resource, returning its raw bytes.
        /// A 401 triggers a single token refresh and retry.
        /// </summary>
        private async Task<byte[]> Download(string path, CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(OrganisationID))
                throw new ZohoException("Zoho OrganisationID has not been set.");

            // Follows the same single-retry rule as Send, but returns raw bytes instead of parsed
            // JSON.
            var attempt = 0;
            while (true)
            {
                var token = await GetAccessToken(cancellation).ConfigureAwait(false);

                var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{DeskDomain.TrimEnd('/')}/api/v1/{path.TrimStart('/')}");
                request.Headers.TryAddWithoutValidation("Authorization", $"Zoho-oauthtoken {token}");
                request.Headers.TryAddWithoutValidation("orgId", OrganisationID);

                var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    InvalidateToken();
                    attempt++;
                    continue;
                }

                // The body is read as text only on failure, to go into the error message; on
                // success it is read as bytes below.
                if (!response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
                    throw new ZohoException(
                        $"Zoho GET {path} failed ({(int)response.StatusCode}): {responseBody}", response.StatusCode);
                }

                // Buffers the whole content in memory as a single array.
                return await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
            }
        }

        // ---------------------------------------------------------------
        // Tickets
        // ---------------------------------------------------------------

        /// <summary>
        /// Gets a ticket (GET /tickets/{ticketId}).
        /// </summary>
        public JsonNode GetTicket(string ticketID)
        {
            // Blocks the calling thread until the request completes.
            return Run(GetTicketAsync(ticketID));
        }

        public Task<JsonNode> GetTicketAsync(string ticketID, CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(ticketID))
                throw new ZohoException("Ticket ID is required.");

            // Send returns null for an empty or non-JSON body, and the ! lets that null pass
            // through as the declared JsonNode.
            return Send(HttpMethod.Get, $"tickets/{ticketID}", null, cancellation)!;
        }

        /// <summary>
        /// Updates a ticket (PATCH /tickets/{ticketId}).
        ///
        /// Standard fields (e.g. subject, priority, status) are supplied as
        /// ticket properties; custom fields go under the "cf" object. Values
        /// are sent as their natural JSON type.
        /// </summary>
        public JsonNode UpdateTicket(string ticketID, IDictionary<string, object?>? fields = null,
            IDictionary<string, object?>? customFields = null)
        {
            return Run(UpdateTicketAsync(ticketID, fields, customFields));
        }

        public Task<JsonNode> UpdateTicketAsync(string ticketID, IDictionary<string, object?>? fields = null,
            IDictionary<string, object?>? customFields = null, CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(ticketID))
                throw new ZohoException("Ticket ID is required.");

            // Standard fields go at the top level and custom fields under cf; e.g. fields {status:
            // "Closed"} and customFields {x: 5} produce {"status":"Closed","cf":{"x":5}}.
            var body = new JsonObject();

            if (fields != null)
                foreach (var (name, value) in fields)
                    body[name] = ToNode(value);

            // An empty custom field dictionary adds no cf object at all.
            if (customFields != null && customFields.Count > 0)
            {
                var cf = new JsonObject();
                foreach (var (name, value) in customFields)
                    cf[name] = ToNode(value);

                body["cf"] = cf;
            }

            // Throws only when both dictionaries are null or empty; a field whose value is null
            // still counts and is sent as JSON null.
            if (body.Count == 0)
                throw new ZohoException("No fields supplied to update.");

            return Send(new HttpMethod("PATCH"), $"tickets/{ticketID}", body, cancellation)!;
        }

        /// <summary>
        /// Convenience: sets a single standard ticket field.
        /// </summary>
        public JsonNode SetTicketField(string ticketID, string field, object? value)
        {
            // Calls the blocking UpdateTicket, so this blocks the calling thread too.
            return UpdateTicket(ticketID, new Dictionary<string, object?> { [field] = value });
        }

        /// <summary>
        /// Convenience: sets a single custom field.
        /// </summary>
        public JsonNode SetTicketCustomField(string ticketID, string field, object? value)
        {
            return UpdateTicket(ticketID, null, new Dictionary<string, object?> { [field] = value });
        }

        /// <summary>
        /// Adds a comment to a ticket (POST /tickets/{ticketId}/comments).
        /// </summary>
        public JsonNode AddComment(string ticketID, string content, bool isPublic = false)
        {
            return Run(AddCommentAsync(ticketID, content, isPublic));
        }

        public Task<JsonNode> AddCommentAsync(string ticketID, string content, bool isPublic = false,
            CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(ticketID))
                throw new ZohoException("Ticket ID is required.");

            // content is sent as given, with no check for blank text.
            var body = new JsonObject
            {
                ["content"] = content,
                ["isPublic"] = isPublic
            };

            return Send(HttpMethod.Post, $"tickets/{ticketID}/comments", body, cancellation)!;
        }

        // ---------------------------------------------------------------
        // Attachments
        // ---------------------------------------------------------------

        /// <summary>
        /// Lists the attachments on a ticket (GET /tickets/{ticketId}/attachments).
        /// </summary>
        public JsonNode? GetAttachments(string ticketID)
        {
            return Run(GetAttachmentsAsync(ticketID));
        }

        public Task<JsonNode?> GetAttachmentsAsync(string ticketID, CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(ticketID))
                throw new ZohoException("Ticket ID is required.");

            // Asks for up to 50 attachments in one request.
            return Send(HttpMethod.Get, $"tickets/{ticketID}/attachments?limit=50", null, cancellation);
        }

        /// <summary>
        /// Downloads an attachment's contents (GET /tickets/{ticketId}/attachments/{attachmentId}/content).
        /// </summary>
        public byte[] DownloadAttachment(string ticketID, string attachmentID)
        {
            return Run(DownloadAttachmentAsync(ticketID, attachmentID));
        }

        public Task<byte[]> DownloadAttachmentAsync(string ticketID, string attachmentID,
            CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(ticketID))
                throw new ZohoException("Ticket ID is required.");

            if (string.IsNullOrWhiteSpace(attachmentID))
                throw new ZohoException("Attachment ID is required.");

            // Uses Download instead of Send so that the content comes back as raw bytes rather
            // than parsed JSON.
            return Download($"tickets/{ticketID}/attachments/{attachmentID}/content", cancellation);
        }

        // ---------------------------------------------------------------
        // Accounts
        // ---------------------------------------------------------------

        /// <summary>
        /// Gets an account (organisation) by its Zoho id (GET /accounts/{accountId}).
        /// </summary>
        public JsonNode GetAccount(string zohoAccountID)
        {
            return Run(GetAccountAsync(zohoAccountID));
        }

        public Task<JsonNode> GetAccountAsync(string zohoAccountID, CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(zohoAccountID))
                throw new ZohoException("Account ID is required.");

            return Send(HttpMethod.Get, $"accounts/{zohoAccountID}", null, cancellation)!;
        }

        private static JsonNode? ToNode(object? value)
        {
            // Strings, booleans, GUIDs and enum names become JSON strings, and a DateTime becomes
            // text with milliseconds and a UTC offset; anything else goes through JsonSerializer,
            // so 5 becomes the number 5. Null and existing nodes are passed through unchanged.
            return value switch
            {
                null => null,
                JsonNode node => node,
                string s => JsonValue.Create(s),
                bool b => JsonValue.Create(b),
                DateTime d => JsonValue.Create(d.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")),
                Guid g => JsonValue.Create(g.ToString()),
                Enum e => JsonValue.Create(e.ToString()),
                _ => JsonSerializer.SerializeToNode(value)
            };
        }

        /// <summary>
        /// Blocks until the task finishes; when an AggregateException reaches the catch, its inner
        /// exception is rethrown, so callers see the actual failure, such as a ZohoException.
        /// </summary>
        private static T Run<T>(Task<T> task)
        {
            try
            {
                return task.GetAwaiter().GetResult();
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }
    }
}
