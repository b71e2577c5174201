/*
 * Decides whether a user may perform a secured action described by an ISecurityDescriptor type.
 * Descriptors are found by reflection, either as concrete ISecurityDescriptor classes or as
 * generic action descriptors such as CanView<> closed over each entity type, and are kept in one
 * sorted array. A check first replaces an auto descriptor with any override named on its entity.
 * It then loads and caches the user's, group's and global token rows through Client queries. The
 * first token matching the descriptor code, in that order, decides the result, and the
 * descriptor's own Value is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    public static class Security
    {
        /// <summary>
        /// Filled lazily by Descriptors and set back to null by Reset; null means the scan has not
        /// run.
        /// </summary>
        private static ISecurityDescriptor[] _descriptors;

        public static IEnumerable<ISecurityDescriptor> Descriptors
        {
            get
            {
                if (_descriptors == null)
                {
                    // Instantiates each non-generic entity type implementing ISecurityDescriptor
                    // through its parameterless constructor; instances whose cast yields null are
                    // dropped by NotNull.
                    var d1 = Task.Run(() =>
                        CoreUtils.Entities
                            .Where(x => !x.IsGenericType && CoreUtils.HasInterface<ISecurityDescriptor>(x))
                            .Select(x => Activator.CreateInstance(x) as ISecurityDescriptor).NotNull().ToArray()
                    );
                    // Generates closed generic descriptors for each non-generic, non-obsolete
                    // Entity subclass, running each action's scan as its own task.
                    var d2 = Task.Run(() =>
                    {
                        var entityTypes = CoreUtils.Entities.Where(x =>
                            !x.IsGenericType
                            && x.IsSubclassOf(typeof(Entity))
                            && !CoreUtils.HasAttribute<ObsoleteAttribute>(x)
                        ).ToArray();
                        
                        // Entities whose EntitySecurityAttribute names a CanView type get no
                        // automatic CanView<T>, since checks on them are redirected to that type.
                        var view = Task.Run(() => entityTypes
                            .Where(x => !bse(x, a => a.CanView))
                            .Select(x => GetAutoToken(x, typeof(CanView<>))).NotNull().ToArray());
                        
                        // Same exclusion as for view, keyed on the attribute's CanEdit type.
                        var edit = Task.Run(() => entityTypes
                            .Where(x => !bse(x, a => a.CanEdit))
                            .Select(x => GetAutoToken(x, typeof(CanEdit<>))).NotNull().ToArray());
                        
                        // Same exclusion, keyed on the attribute's CanDelete type.
                        var delete = Task.Run(() => entityTypes
                            .Where(x => !bse(x, a => a.CanDelete))
                            .Select(x => GetAutoToken(x, typeof(CanDelete<>))).NotNull().ToArray());
                        
                        // Only entities implementing the matching marker interface get the issue,
                        // export, import, merge and post descriptors below.
                        var manageissues = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IIssues)))
                            .Select(x => GetAutoToken(x, typeof(CanManageIssues<>))).NotNull().ToArray());

                        var imp = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IExportable)))
                            .Select(x => GetAutoToken(x, typeof(CanExport<>))).NotNull().ToArray());
                        
                        var exp = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IImportable)))
                            .Select(x => GetAutoToken(x, typeof(CanImport<>))).NotNull().ToArray());
                        
                        var mer = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IMergeable)))
                            .Select(x => GetAutoToken(x, typeof(CanMerge<>))).NotNull().ToArray());
                        
                        var pos = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IPostable)))
                            .Select(x => GetAutoToken(x, typeof(CanPost<>))).NotNull().ToArray());

                        // IPostable entities get both CanPost<T> and CanConfigurePost<T>.
                        var postconfig = Task.Run(() => entityTypes
                            .Where(x => x.GetInterfaces().Contains(typeof(IPostable)))
                            .Select(x => GetAutoToken(x, typeof(CanConfigurePost<>))).NotNull().ToArray());
                        
                        return bsd(new []
                        {
                            view, edit, delete, manageissues, imp, exp, mer, pos, postconfig
                        });
                    });
                    // Blocks until both discovery tasks finish and concatenates their arrays,
                    // concrete descriptors first.
                    _descriptors = bsd( new []{ d1, d2 });
                    // Sorts by the descriptor's Type string and breaks ties by Code.
                    Array.Sort( _descriptors, CoreUtils.ThenBy( CoreUtils.OrderBy<ISecurityDescriptor, string>( x => x.Type ), x => x.Code ));
                }
                
                return _descriptors;
            }
        }

        /// <summary>
        /// Token caches keyed by security group ID and by user ID; CheckTokens adds entries and
        /// only Reset removes them.
        /// </summary>
        private static Dictionary<Guid, SecurityToken[]> _grouptokens = new Dictionary<Guid, SecurityToken[]>();
        private static Dictionary<Guid, UserSecurityToken[]> _usertokens = new Dictionary<Guid, UserSecurityToken[]>();

        /// <summary>
        /// Waits on every task, then flattens their result arrays in task order into one array.
        /// </summary>
        internal static ISecurityDescriptor[] bsd(Task<ISecurityDescriptor[]>[] tasks)
        {
            Task.WaitAll(tasks);
            return tasks.Select(x => x.Result).ToArray().Concatenate();
        }

        /// <summary>
        /// After this, the next check reloads all tokens from the server and the next Descriptors
        /// read rescans the types.
        /// </summary>
        public static void Reset()
        {
            _globaltokens = null;
            _grouptokens.Clear();
            _usertokens.Clear();
            _descriptors = null;
        }

        private static GlobalSecurityToken[] _globaltokens;

        /// <summary>
        /// Starts a query only for each missing cache: user tokens by user ID, group tokens by
        /// security ID, and global tokens once. Each query fetches only Descriptor and Enabled, and
        /// the queries run concurrently.
        /// </summary>
        public static void CheckTokens(Guid userId, Guid securityID)
        {
            var usertask = !_usertokens.ContainsKey(userId)
                ? Client.QueryAsync<UserSecurityToken>(
                    Filter<UserSecurityToken>.Where(x => x.User.ID).IsEqualTo(userId),
                    Columns.None<UserSecurityToken>()
                        .Add(x => x.Descriptor)
                        .Add(x => x.Enabled))
                : null;
            var grouptask = !_grouptokens.ContainsKey(securityID)
                ? Client.QueryAsync<SecurityToken>(
                    Filter<SecurityToken>.Where(x => x.Group.ID).IsEqualTo(securityID),
                    Columns.None<SecurityToken>()
                        .Add(x => x.Descriptor)
                        .Add(x => x.Enabled))
                : null;
            // A null filter fetches every global token row.
            var globaltask = _globaltokens == null
                ? Client.QueryAsync<GlobalSecurityToken>(null,
                    Columns.None<GlobalSecurityToken>()
                        .Add(x => x.Descriptor)
                        .Add(x => x.Enabled))
                : null;
            if (usertask == null && grouptask == null && globaltask == null)
                return;
            // Waits only on the tasks that were started, then stores each result.
            CoreUtils.WaitAllNotNull(usertask, grouptask, globaltask);
            if (usertask != null)
                _usertokens.Add(userId, usertask.Result.ToArray<UserSecurityToken>());
            if (grouptask != null)
                _grouptokens.Add(securityID, grouptask.Result.ToArray<SecurityToken>());
            if (globaltask != null)
                _globaltokens = globaltask.Result.ToArray<GlobalSecurityToken>();
        }

        /// <summary>
        /// Closes a generic action descriptor over an entity type; for example, CanView&lt;&gt;
        /// with SecurityGroup yields a CanView&lt;SecurityGroup&gt; instance.
        /// </summary>
        private static ISecurityDescriptor GetAutoToken(Type _class, Type type)
        {
            return Activator.CreateInstance(type.MakeGenericType(_class)) as ISecurityDescriptor;
        }

        /// <summary>
        /// A user token overrides a group token, which overrides a global token, all matched on
        /// descriptor Code. For example, a group token with Enabled true and a user token with
        /// Enabled false give false. With no token, the descriptor's Value is used.
        /// </summary>
        private static bool IsAllowedInternal(ISecurityDescriptor descriptor, Guid userGuid, Guid securityId)
        {
            // An empty user ID is denied before any token lookup.
            if (userGuid == Guid.Empty) return false;
            if (descriptor is IAutoSecurityDescriptor auto)
            {
                // Tokens are then matched on the override's Code, not on the auto descriptor's.
                descriptor = SecurityDescriptorOverride(auto);
            }

            // Fills the three caches for these IDs so the indexers below find entries.
            CheckTokens(userGuid, securityId);
            var result = _usertokens[userGuid].FirstOrDefault(x => x.Descriptor.Equals(descriptor.Code));
            if (result != null)
                return result.Enabled;
            var result1 = _grouptokens[securityId].FirstOrDefault(x => x.Descriptor.Equals(descriptor.Code));
            if (result1 != null)
                return result1.Enabled;
            var result2 = _globaltokens.FirstOrDefault(x => x.Descriptor.Equals(descriptor.Code));
            if (result2 != null)
                return result2.Enabled;
            return descriptor.Value;
        }

        public static bool IsAllowed(Type T, Guid userGuid, Guid securityId)
        {
            // T is expected to be an ISecurityDescriptor type with a parameterless constructor.
            var d = Activator.CreateInstance(T) as ISecurityDescriptor;
            try
            {
                if (IsAllowedInternal(d, userGuid, securityId))
                {
                    // nested checks for dependencies
                    if (d is IDependentSecurityDescriptor dep)
                    {
                        // Every type in DependsOn must also pass, checked recursively with the
                        // same IDs. Dependencies come from the requested descriptor, not from any
                        // override. An empty list passes.
                        return dep.DependsOn.All(x => IsAllowed(x, userGuid, securityId));
                    }

                    return true;
                }

                return false;
            }
            catch(Exception e)
            {
                // Any exception raised during the check is logged and reported as denied.
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                return false;
            }
        }

        public static bool IsAllowed<T>(Guid userGuid, Guid securityId) where T: ISecurityDescriptor, new()
        {
            return Security.IsAllowed(typeof(T), userGuid, securityId);
        }

        public static bool IsAllowed<T>() where T : ISecurityDescriptor, new()
        {
            // Checks against the user ID and security ID held by ClientFactory.
            return Security.IsAllowed<T>(ClientFactory.UserGuid, ClientFactory.UserSecurityID);
        }

        public static bool IsAllowed(Type T)
        {
            return Security.IsAllowed(T, ClientFactory.UserGuid, ClientFactory.UserSecurityID);
        }

        private static Type CreateAutoDescriptor(Type TAction, Type TEntity)
        {
            return TAction.MakeGenericType(TEntity);
        }

        /// <summary>
        /// Picks the type the entity's EntitySecurityAttribute names for View, Edit or Delete.
        /// Other action types, and entities without the attribute, give null.
        /// </summary>
        private static Type SecurityDescriptorOverrideType(IAutoSecurityDescriptor auto)
        {
            var attr = auto.EntityType.GetCustomAttribute<EntitySecurityAttribute>();
            if (attr == null) return null;
            return auto.ActionType switch
            {
                AutoSecurityDescriptorActionType.View => attr.CanView,
                AutoSecurityDescriptorActionType.Edit => attr.CanEdit,
                AutoSecurityDescriptorActionType.Delete => attr.CanDelete,
                _ => null
            };
        }

        /// <summary>
        /// Follows overrides until it reaches a descriptor without one. If the override is itself
        /// an auto descriptor, its own entity's attribute is consulted in turn. Without an override
        /// the input is returned unchanged.
        /// </summary>
        public static ISecurityDescriptor SecurityDescriptorOverride(IAutoSecurityDescriptor auto)
        {
            var cls = SecurityDescriptorOverrideType(auto);
            if (cls == null) return auto;
            ISecurityDescriptor result = Activator.CreateInstance(cls) as ISecurityDescriptor;
            if (result is IAutoSecurityDescriptor autosd)
                return SecurityDescriptorOverride(autosd);
            else
                return result;
        }

        public static bool CanView<TEntity>(Guid userGuid, Guid securityId) where TEntity : Entity, new()
        {
            return IsAllowed<CanView<TEntity>>(userGuid, securityId);
        }

        /// <summary>
        /// Builds CanView&lt;TEntity&gt; at runtime for callers holding only a Type and checks it
        /// for the current session.
        /// </summary>
        public static bool CanView(Type TEntity)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanView<>), TEntity));
        }

        public static bool CanView<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanView<TEntity>>();
        }

        public static bool CanEdit(Type TEntity, Guid userGuid, Guid securityId)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanEdit<>), TEntity), userGuid, securityId);
        }

        public static bool CanEdit<TEntity>(Guid userGuid, Guid securityId) where TEntity : Entity, new()
        {
            return IsAllowed<CanEdit<TEntity>>(userGuid, securityId);
        }

        public static bool CanEdit(Type TEntity)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanEdit<>), TEntity));
        }

        public static bool CanEdit<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanEdit<TEntity>>();
        }

        public static bool CanImport<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanImport<TEntity>>();
        }
        
        public static bool CanExport<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanExport<TEntity>>();
        }
        
        public static bool CanMerge<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanMerge<TEntity>>();
        }

        public static bool CanPost<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanPost<TEntity>>();
        }

        public static bool CanConfigurePost<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanConfigurePost<TEntity>>();
        }

        public static bool CanDelete<TEntity>() where TEntity : Entity, new()
        {
            return IsAllowed<CanDelete<TEntity>>();
        }

        public static bool CanDelete(Type TEntity)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanDelete<>), TEntity));
        }

        public static bool CanManageIssues(Type TEntity)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanManageIssues<>), TEntity));
        }

        public static bool CanManageIssues<TEntity>() where TEntity : Entity, IIssues, new()
        {
            return IsAllowed<CanManageIssues<TEntity>>();
        }

        public static bool CanManageProblems(Type TEntity)
        {
            return IsAllowed(CreateAutoDescriptor(typeof(CanManageProblems<>), TEntity));
        }

        public static bool CanManageProblems<TEntity>() where TEntity : Entity, IProblems, new()
        {
            return IsAllowed<CanManageProblems<TEntity>>();
        }

        /// <summary>
        /// True only when the entity has an EntitySecurityAttribute and the selected property of it
        /// names a type.
        /// </summary>
        internal static bool bse(Type @class, Func<EntitySecurityAttribute, Type> getToken)
        {
            var attr = @class.GetCustomAttribute<EntitySecurityAttribute>();
            return attr != null && getToken(attr) != null;
        }

    }
}
