/*
 * Saves a batch of entities of one type for the validated user. For each item it returns a delta
 * of the properties whose values differ between before and after the store's Save. A snapshot of
 * the original values is taken before saving and compared with the values read afterwards, so
 * changes made by the store itself also reach the client. A list of step names is kept and, on any
 * failure, logged together with the exception before the exception is rethrown.
 */
namespace ObmeLor.Rpc
{
    using Core;
    using ObmeLor.API;
    using ObmeLor.Database;

    public class RpcSaveHandler : RpcCommandHandler<IRpcServer, RpcSaveCommand, RpcSaveParameters, RpcSaveResult>
    {
        public RpcSaveHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcSaveResult Execute(IRpcSession session, RpcSaveParameters parameters, Logger logger)
        {
            // These step names are written out only when something throws, to show how far the
            // save got.
            var trace = new List<string>();
            var response = new RpcSaveResult
            {
                Type = parameters.Type
            };
            try
            {

                trace.Add("Save::Retrieving User");
                var user = CredentialsCache.ValidateAndRefresh(session.ID) ?? throw new RpcException("User not found in Credentials Cache!", RpcError.UserNotFound);
                var items = parameters.Items;
                // The snapshots are taken before Save; the same GetOriginalValues call made after
                // Save supplies the values that are compared against them.
                var original = new Dictionary<string, object>[items.Length];

                trace.Add("Save::Getting Original Values");
                for (var i = 0; i < items.Length; i++)
                {
                    trace.Add("");
                    original[i] = items[i].GetOriginalValues();
                }
                
                var store = DbFactory.FindStore(parameters.Type, user.ID, user.UserID, session.Platform, session.Version ?? "", logger);
                trace.Add("Save::Saving Entities");
                store.Save(items, parameters.AuditNote);

                trace.Add("Save::Refreshing Credentials");
                // The flag is true only when the saved type is User, matching the delete handler.
                CredentialsCache.Refresh(parameters.Type == typeof(User));

                trace.Add("Save:: Constructing Deltas");
                var deltas = new Dictionary<string, object>[items.Length];
                for (var i = 0; i < items.Length; i++)
                {
                    trace.Add($"Save::Constructing Delta #{i}");
                    var originalValues = original[i];
                    var item = items[i];
                    var savedValues = item.GetOriginalValues();
                    var delta = new Dictionary<string, object>();
                    trace.Add($"Save::Building Changelist ({i})");
                    // A key present in both dictionaries with an equal value is skipped. A changed
                    // value, for example Name "A" before and "B" after, or a key missing from the
                    // snapshot, adds the property's current value to the delta.
                    foreach (var (key, value) in savedValues)
                    {
                        trace.Add($"Save::Building Changelist ({i}) {key} => {value}");
                        if (originalValues.TryGetValue(key, out var ov))
                        {
                            // The static Equals compares boxed values through their own Equals, so
                            // two boxed ints of 5 count as equal and null equals null.
                            if (!Equals(value, ov))
                            {
                                // The delta takes the live property value from the item, not the
                                // entry in savedValues.
                                delta[key] = item.GetPropertyValue(key);
                            }
                        }
                        else
                        {
                            delta[key] = item.GetPropertyValue(key);
                        }
                    }
                    deltas[i] = delta;
                }

                trace.Add($"Save::Settings Response Deltas");
                response.Deltas = deltas;
            }
            catch (Exception ex)
            {
                // Logged through the static Logger with an empty user ID, then rethrown unchanged
                // so that the base handler still applies its own wrapping.
                Logger.Send(LogType.Error, "", $"{CoreUtils.FormatException(ex)}\n===============\n{string.Join("\n", trace)}");
                throw;
            }


            return response;
        }
    }
}
