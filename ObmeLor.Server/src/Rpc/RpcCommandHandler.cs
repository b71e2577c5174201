/*
 * Base for every RPC command handler. The public Execute deserializes the raw payload into the
 * parameter type, calls the typed Execute that each subclass overrides, and serializes the result
 * back to bytes. Commands whose type implements IRpcLogCommand are logged when they start and when
 * they finish, with the elapsed milliseconds. An RpcException passes through unchanged, while any
 * other exception is logged and rethrown as an RpcException with RpcError.Unknown.
 */
#nullable enable
namespace ObmeLor.Rpc
{
    using ObmeLor.Core;
    using System;

    public abstract class RpcCommandHandler<TSender, TCommand, TParameters, TResult> : IRpcCommandHandler
        where TSender : class
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters, new()
        where TResult : IRpcCommandResult
    {
        public TSender Sender { get; }

        /// <summary>
        /// Computed once for each closed generic type, so the reflection check does not run on
        /// every call.
        /// </summary>
        private static readonly bool IsLogCommand = typeof(TCommand).IsAssignableTo(typeof(IRpcLogCommand));

        public RpcCommandHandler(TSender sender)
        {
            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }

            Sender = sender;
        }

        public byte[] Execute(IRpcSession session, byte[] payload, Logger logger)
        {
            var start = DateTime.Now;

            // Deserialization happens outside the try, so a malformed payload throws without being
            // logged or wrapped here.
            var parameters = Serialization.ReadBinary<TParameters>(payload, BinarySerializationSettings.Latest);

            if (IsLogCommand)
            {
                logger.Info(session.UserID, $"[{session.Platform} {session.Version}] {parameters.ShortDescription()}: {parameters.FullDescription()}");
            }
            try
            {
                var result = Execute(session, parameters, logger);
                if (IsLogCommand)
                {
                    // The elapsed time is truncated to an int and padded to eight digits; for
                    // example, 42.7 ms is written as 00000042.
                    logger.Info(session.UserID, $"[{session.Platform} {session.Version}] [{(int)(DateTime.Now.Subtract(start).TotalMilliseconds):D8}] {parameters.ShortDescription()} Complete: {result.FullDescription()}");
                }
                // A result that does not implement ISerializeBinary makes this call throw, and the
                // general catch below then reports it as RpcError.Unknown.
                return (result as ISerializeBinary)!.WriteBinary(BinarySerializationSettings.Latest);
            }
            catch (RpcException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(session.UserID, $"[{session.Platform} {session.Version}] [{(int)(DateTime.Now.Subtract(start).TotalMilliseconds):D8}] {parameters.ShortDescription()} failed: {CoreUtils.FormatException(ex)}");
                throw new RpcException(ex.Message, RpcError.Unknown);
            }
        }

        protected abstract TResult Execute(IRpcSession session, TParameters parameters, Logger logger);
    }
}
