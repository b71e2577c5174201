/*
 * Implements the client's login, data and server-info operations for entity type TEntity by
 * packing each call into an Rpc*Parameters object and sending it through the IRpcClientTransport,
 * which returns the matching Rpc*Result. The constructor keeps the transport and registers it with
 * RpcClientPushRouter, so inbound push messages on that transport are dispatched even when no
 * request is pending. Single and multi-table reads share one query command. Saves write
 * server-returned property deltas back onto the sent entities. The installer can be streamed in
 * chunks, with the base download as fallback.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Rpc
{


    public class RpcClient<TEntity> : AsyncBaseClient<TEntity> where TEntity : Entity, new()
    {
        /// <summary>
        /// Set once in the constructor; every request this class makes goes through it.
        /// </summary>
        IRpcClientTransport _transport;



        public RpcClient(IRpcClientTransport transport)
        {
            _transport = transport;
            // Ensure adds at most one subscription per transport, so several clients built on the
            // same transport don't dispatch each push more than once.
            RpcClientPushRouter.Ensure(transport);
        }

        protected override async Task<IValidationData?> DoValidateAsync(string userid, string password, Guid session, CancellationToken ct)
        {
            // Credential login: PIN is empty and UsePIN is false, so this request is marked as a
            // user/password validation.
            var request = new RpcValidateParameters()
            {
                UserID = userid,
                Password = password,
                PIN = "",
                UsePIN = false,
                SessionID = session,
                Platform = ClientFactory.Platform,
                Version = ClientFactory.Version,
            };
            return await _transport.SendAsync<RpcValidateCommand, RpcValidateParameters, RpcValidateResult>(request, ct).ConfigureAwait(false);
        }

        protected override async Task<IValidationData?> DoValidateAsync(string pin, Guid session, CancellationToken ct)
        {

            // PIN login: UserID and Password carry the current UTC time in ticks, each encrypted
            // with its own fixed key, and UsePIN true marks the PIN as the credential.
            var currentTime = DateTime.Now;
            // Converted to UTC so the tick count does not depend on the client's time zone.
            currentTime = currentTime.ToUniversalTime();
            var ticks = currentTime.Ticks.ToString();
            var request = new RpcValidateParameters()
            {
                UserID = Encryption.Encrypt(ticks, "<encryption-key-user>", true),
                Password = Encryption.Encrypt(ticks, "<encryption-key-password>", true),
                PIN = pin,
                UsePIN = true,
                SessionID = session,
                Platform = ClientFactory.Platform,
                Version = ClientFactory.Version,
            };
            return await _transport.SendAsync<RpcValidateCommand, RpcValidateParameters, RpcValidateResult>(request, ct).ConfigureAwait(false);
        }

        protected override async Task<IValidationData?> DoValidateAsync(Guid session, CancellationToken ct)
        {
            // Session-only validation: every credential field is empty and UsePIN is false, so
            // only SessionID identifies the caller.
            var request = new RpcValidateParameters()
            {
                UserID = "",
                Password = "",
                PIN = "",
                UsePIN = false,
                SessionID = session,
                Platform = ClientFactory.Platform,
                Version = ClientFactory.Version,
            };
            return await _transport.SendAsync<RpcValidateCommand, RpcValidateParameters, RpcValidateResult>(request, ct).ConfigureAwait(false);
        }

        protected override async Task<bool> DoCheck2FAAsync(string code, Guid? session, CancellationToken ct)
        {
            // When no session is passed, the factory's current SessionID is used.
            var request = new RpcCheck2FAParameters()
            {
                Code = code,
                SessionId = session ?? ClientFactory.SessionID
            };
            var response = await _transport.SendAsync<RpcCheck2FACommand, RpcCheck2FAParameters, RpcCheck2FAResult>(request, ct).ConfigureAwait(false);
            return response.Valid;
        }


        public override bool IsConnected()
        {
            return _transport?.IsConnected() ?? false;
        }

        protected override async Task<CoreTable> DoQueryAsync(Filter<TEntity> filter, Columns<TEntity>? columns, SortOrder<TEntity> sort, CoreRange range, CancellationToken ct)
        {
            var request = new RpcQueryParameters()
            {
                Queries = new[]
                {
                    new RpcQueryDefinition
                    {
                        // The key is the last dot-separated part of the entity name, e.g. "X.Y"
                        // gives "Y"; with a single query it only labels the one returned table.
                        Key = CoreUtils.EntityName(typeof(TEntity)).Split('.').Last(),
                        Type = typeof(TEntity),
                        Filter = filter,
                        Columns = columns,
                        Sort = sort,
                        Range = range,
                    }
                }
            };

            var response =
                await _transport.SendAsync<RpcQueryCommand, RpcQueryParameters, RpcQueryResult>(request, ct).ConfigureAwait(false);

            // Only one query was sent, so the first returned table is taken as the answer.
            return response.Tables[0].Table;
        }

        protected override async Task<TEntity[]> DoLoadAsync(Filter<TEntity> filter, SortOrder<TEntity> sort, CoreRange range, CancellationToken ct)
        {
            // Loads reuse the query path with null columns, and an empty array is returned when
            // the query yields null.
            var response = await DoQueryAsync(filter, null, sort, range, ct).ConfigureAwait(false);

            return response?.ToArray<TEntity>() ?? [];
        }

        protected override async Task<Dictionary<string, CoreTable>> DoQueryMultipleAsync(Dictionary<string, IQueryDef> queries, CancellationToken ct)
        {
            var result = new Dictionary<string, CoreTable>();

            var request = new RpcQueryParameters()
            {
                Queries = queries.Select(kvp => new RpcQueryDefinition()
                {
                    Key = kvp.Key,
                    Type = kvp.Value.Type,
                    Filter = kvp.Value.Filter,
                    Columns = kvp.Value.Columns,
                    Sort = kvp.Value.SortOrder,
                    Range = kvp.Value.Range
                }).ToArray()
            };

            var response = await _transport.SendAsync<RpcQueryCommand, RpcQueryParameters, RpcQueryResult>(request, ct).ConfigureAwait(false);

            // Each result table is stored under its own Key, so the caller's dictionary keys come
            // back as result keys; a repeated key overwrites the earlier table.
            foreach ( var table in response.Tables )
                result[table.Key] = table.Table;
            return result;
        }

        protected override async Task DoSaveAsync(TEntity entity, string? auditnote, CancellationToken ct)
        {
            // A single save is wrapped in a one-item array so deltas are applied by the batch
            // path.
            await DoSaveAsync([entity], auditnote, ct);
        }

        protected override async Task DoSaveAsync(IEnumerable<TEntity> entities, string? auditnote, CancellationToken ct)
        {
            // Materialised once so the instances sent are the same ones updated by index from the
            // deltas.
            var items = entities.AsArray();
            var request = new RpcSaveParameters()
            {
                Type = typeof(TEntity),
                Items = items,
                AuditNote = auditnote,
                ExcludeCustomProperties = ExcludeCustomProperties,
            };

            var response = await _transport.SendAsync<RpcSaveCommand, RpcSaveParameters, RpcSaveResult>(request, ct).ConfigureAwait(false);

            // Processing the Delta's

            for (int i = 0; i < response.Deltas.Length; i++)
            {
                // Observing is off while server values are written, so these writes aren't
                // observed as changes; CommitChanges then accepts them as saved state before
                // observing resumes.
                items[i].SetObserving(false);
                // Each delta is a name/value pair; names that aren't properties of TEntity are
                // skipped, and values are converted to the property's declared type before being
                // set.
                foreach (var (pname, pvalue) in response.Deltas[i])
                {
                    if (CoreUtils.TryGetProperty<TEntity>(pname, out var prop))
                    {
                        CoreUtils.SetPropertyValue(items[i], pname, CoreUtils.ChangeType(pvalue, prop.PropertyType));
                    }

                }

                items[i].CommitChanges();
                items[i].SetObserving(true);
            }
        }

        protected override Task DoDeleteAsync(TEntity entity, string? auditnote, CancellationToken ct)
        {
            return DoDeleteAsync([entity], auditnote, ct);
        }

        protected override async Task DoDeleteAsync(IEnumerable<TEntity> entities, string? auditnote, CancellationToken ct)
        {
            var request = new RpcDeleteParameters()
            {
                Type = typeof(TEntity),
                IDs = entities.Select(x => x.ID).ToArray(),
                AuditNote = auditnote
            };

            // The response is awaited so a faulted send surfaces here, but its content is not
            // used.
            var response = await _transport.SendAsync<RpcDeleteCommand, RpcDeleteParameters, RpcDeleteResult>(request, ct).ConfigureAwait(false);
        }

        protected override async Task<bool> DoPingAsync(CancellationToken ct)
        {
            try
            {
                // Connects first if needed, and returns false rather than throwing when no
                // connection results.
                if (!_transport.IsConnected())
                {
                    await _transport.ConnectAsync(ct).ConfigureAwait(false);
                }
                if (_transport.IsConnected())
                {
                    await _transport.SendAsync<RpcPingCommand, RpcPingParameters, RpcPingResult>(new RpcPingParameters(), ct).ConfigureAwait(false);
                    return true;
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell it from a failed ping; other
                // exceptions are logged and reported as false.
                throw;
            }
            catch (Exception Ex)
            {
                Logger.Send(LogType.Info, ClientFactory.UserID, "Ping failed: " + Ex.Message);
                return false;
            }
        }

        public override async Task<DatabaseInfo> InfoAsync(CancellationToken ct = default)
        {
            var response = await _transport.SendAsync<RpcInfoCommand, RpcInfoParameters, RpcInfoResult>(new RpcInfoParameters(), ct).ConfigureAwait(false);
            return response.Info;
        }

        public override async Task<string> VersionAsync(CancellationToken ct = default)
        {
            var response = await _transport.SendAsync<RpcVersionCommand, RpcVersionParameters, RpcVersionResult>(new RpcVersionParameters(), ct).ConfigureAwait(false);
            return response.Version;
        }

        public override async Task<string> ReleaseNotesAsync(CancellationToken ct = default)
        {
            var response = await _transport.SendAsync<RpcReleaseNotesCommand, RpcReleaseNotesParameters, RpcReleaseNotesResult>(new RpcReleaseNotesParameters(), ct).ConfigureAwait(false);
            return response.ReleaseNotes;
        }

        public override async Task<byte[]?> InstallerAsync(CancellationToken ct = default)
        {
            var response = await _transport.SendAsync<RpcInstallerCommand, RpcInstallerParameters, RpcInstallerResult>(new RpcInstallerParameters(), ct).ConfigureAwait(false);
            return response.Installer;
        }

        public override Stream? InstallerStream()
        {
            try
            {
                // The first chunk is fetched up front to learn the total length, then handed to
                // the stream so it isn't downloaded twice.
                var (first, total) = FetchInstallerChunk(0, RpcInstallerChunkStream.ChunkSize);

                return new RpcInstallerChunkStream(total, first, FetchInstallerChunk);
            }
            catch (RpcException)
            {
                // Chunked download failed - fall back to the base implementation.
                return base.InstallerStream();
            }
        }

        private (byte[] chunk, long total) FetchInstallerChunk(long offset, int length)
        {
            // Blocks on the async call because Stream.Read is synchronous; a null chunk becomes an
            // empty array, which the stream treats as end of data.
            var response = _transport.SendAsync<RpcInstallerChunkCommand, RpcInstallerChunkParameters, RpcInstallerChunkResult>(
                new RpcInstallerChunkParameters { Offset = offset, Length = length }).GetAwaiter().GetResult();
            return (response.Chunk ?? Array.Empty<byte>(), response.TotalLength);
        }

        /// <summary>
        /// Static inside a generic class, so each TEntity has its own cached copy.
        /// </summary>
        static private string[]? _types = null;
        public override IEnumerable<string> SupportedTypes()
        {
            // Keeps only persistent entity types and replaces dots with underscores, e.g. "X.Y"
            // becomes "X_Y"; ??= builds the list on the first call only.
            _types ??= CoreUtils.Entities
                .Where(x => CoreUtils.Contains(x.GetInterfaces(), typeof(IPersistent)))
                .Select(x => CoreUtils.EntityName(x).Replace(".", "_"))
                .ToArray();
            return _types;
        }
    }
}
