/*
 * Resolves, configures and runs posters and poster engines for postable entities. Process and Pull
 * go through CreateEngine, which reads the entity's PostableSettings to get a poster name, maps
 * that name to a poster class, then picks and instantiates the matching engine class. Settings are
 * stored through GlobalConfiguration, with non-generic overloads that reach the generic ones by
 * reflection. PostResult and PullResult collect the entities an engine handled, calling Post or
 * FailPost on each one as it is added.
 */
namespace ObmeLor.Core
{
    using Configuration;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class PostResult<TPostable> : IPostResult<TPostable>
            where TPostable: IPostable
    {
        /// <summary>
        /// Successes and failures share this one list, in the order they were added.
        /// </summary>
        private List<TPostable> posts = new();
        private Dictionary<Type, List<IPostableFragment<TPostable>>> fragments = new();
        
        public IEnumerable<TPostable> PostedEntities => posts;
        /// <summary>
        /// The pairs are projected from the live dictionary on each enumeration, so adding
        /// fragments while enumerating throws.
        /// </summary>
        public IEnumerable<KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>> Fragments =>
            fragments.Select(x => new KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>(x.Key, x.Value));

        public void AddSuccess(TPostable post)
        {
            // The entity is marked through its own Post before it is recorded; AddFailed does the
            // same through FailPost with the note.
            post.Post();
            posts.Add(post);
        }

        public void AddFailed(TPostable post, string note)
        {
            post.FailPost(note);
            posts.Add(post);
        }

        public void AddFragment<TPostableFragment>(TPostableFragment fragment, PostedStatus status) 
            where TPostableFragment : IPostableFragment<TPostable>, IPostable
        {
            // Fragments are grouped by their runtime type, not by TPostableFragment, so a derived
            // fragment gets its own group.
            var type = fragment.GetType();
            if(!fragments.TryGetValue(type, out var list))
            {
                list = new List<IPostableFragment<TPostable>>();
                fragments[type] = list;
            }
            // Post runs first and the given status is assigned afterwards, so the status passed in
            // is the one that stays.
            fragment.Post();
            fragment.PostedStatus = status;
            list.Add(fragment);
        }

        public void AddFragment(IPostableFragment<TPostable> fragment)
        {
            var type = fragment.GetType();
            if(!fragments.TryGetValue(type, out var list))
            {
                list = new List<IPostableFragment<TPostable>>();
                fragments[type] = list;
            }

            // Fragments that are not IPostable are stored without any status change.
            if (fragment is IPostable post)
            {
                post.Post();
            }
            
            list.Add(fragment);
        }
    }

    public class PullResultItem<TPostable>
        where TPostable: IPostable
    {
        public PullResultType Type { get; set; }
        public TPostable Item { get; set; }

        public PullResultItem(PullResultType type, TPostable item)
        {
            Type = type;
            Item = item;
        }
    }
    
    public class PullResult<TPostable> : IPullResult<TPostable>
        where TPostable: IPostable
    {
        private List<PullResultItem<TPostable>> posts = new();

        public IEnumerable<PullResultItem<TPostable>> PulledEntities => posts;

        public void AddEntity(PullResultType type, TPostable post)
        {
            // Each pulled entity is marked through Post before it is recorded with its result
            // type.
            post.Post();
            posts.Add(new PullResultItem<TPostable>(type, post));
        }
    }
    
    public static class PosterUtils
    {
        #region PosterEngines

        /// <summary>
        /// One discovered engine class: the engine type, the entity it is declared for, and its
        /// poster type.
        /// </summary>
        private class EngineType
        {
            public Type Engine { get; set; }
            public Type Entity { get; set; }
            public Type Poster { get; set; }
        }

        private static EngineType[] _posterEngines;

        /// <summary>
        /// Scans every loaded assembly once for concrete classes with at most one generic parameter
        /// that implement IPosterEngine&lt;,,&gt;, and caches the result. Assemblies loaded after
        /// the first call are not scanned.
        /// </summary>
        private static EngineType[] GetPosterEngines()
        {
            if (_posterEngines == null)
            {
                _posterEngines = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(), x =>
                        x.IsClass && !x.IsAbstract && x.GetTypeInfo().GenericTypeParameters.Length <= 1 &&
                        CoreUtils.HasInterface(x, typeof(IPosterEngine<,,>)))
                    .Select(x =>
                    {
                        // The second type argument of IPosterEngine<,,> is the poster. A
                        // constructed generic such as P<X> is stored as P<> so it can be matched
                        // against any poster built on it.
                        var type = CoreUtils
                            .GetInterfaceDefinition(x, typeof(IPosterEngine<,,>)).GenericTypeArguments[1];
                        return new EngineType
                        {
                            Engine = x,
                            Entity = CoreUtils
                                .GetInterfaceDefinition(x, typeof(IPosterEngine<,,>)).GenericTypeArguments[0],
                            Poster = type.IsGenericType ? type.GetGenericTypeDefinition() : type
                        };
                    }).ToArray();
            }

            return _posterEngines;
        }

        /// <summary>
        /// Resolves the engine class for entity type T. Missing settings, an unknown poster name or
        /// no matching engine produce an error result instead of throwing.
        /// </summary>
        public static Result<Type, Exception> GetEngine(Type T)
        {
            var settings = LoadPostableSettings(T);
            if (String.IsNullOrWhiteSpace(settings.PosterType))
                return Result.Error<Exception>(new Postable.MissingSettingsException(T));
                
            var poster = GetPoster(settings.PosterType);
            if (poster == null)
                return Result.Error(new Exception($"No poster of type {settings.PosterType}."));
                
            // Interface poster types are matched with HasInterface, and class poster types with
            // IsSubclassOfRawGeneric, against the resolved poster class.
            var engines = GetPosterEngines()
                .Where(x => x.Poster.IsInterface ? CoreUtils.HasInterface(poster, x.Poster) : CoreUtils.IsSubclassOfRawGeneric(poster, x.Poster)).ToList();

            if (!engines.Any())
                return Result.Error(new Exception("No poster for the given settings"));
            
            // A single candidate is used whatever entity it declares. With several, exactly one
            // must be declared for T, or Single throws.
            var engine = engines.Count == 1 ? engines[0] : engines.Single(x => x.Entity == T);

            // A generic engine is closed over T, so E<> becomes E<T>. GetPosterEngines only admits
            // engines with at most one type parameter, so one argument is enough.
            return engine.Engine.IsGenericType
                ? Result.Ok(engine.Engine.MakeGenericType(T))
                : Result.Ok(engine.Engine);
        }
        
        public static Type GetEngine<T>() where T: Entity, IPostable, IRemotable, IPersistent, new()
        {
            if (GetEngine(typeof(T)).Get(out var result, out var exc)) return result;
            throw exc;
        }

        /// <summary>
        /// The engine needs a public parameterless constructor, and the as cast yields null if the
        /// created object is not an IPosterEngine&lt;T&gt;.
        /// </summary>
        public static IPosterEngine<T> CreateEngine<T>() where T : Entity, IPostable, IRemotable, IPersistent, new()
            => Activator.CreateInstance(GetEngine<T>()) as IPosterEngine<T>;

        #endregion

        #region Settings
        
        /// <summary>
        /// Fills in a blank PostableType with the entity name of TPostable, then returns the same
        /// settings object it changed.
        /// </summary>
        private static PostableSettings FixPostableSettings(Type TPostable, PostableSettings settings)
        {
            if (String.IsNullOrWhiteSpace(settings.PostableType))
            {
                settings.PostableType = CoreUtils.EntityName(TPostable);
            }

            return settings;
        }

        private static PostableSettings LoadPostableSettings(Type T) =>
            FixPostableSettings(T, new GlobalConfiguration<PostableSettings>(T.Name).Load(true));

        public static PostableSettings LoadPostableSettings<T>() where T : Entity, IPostable =>
            LoadPostableSettings(typeof(T));

        /// <summary>
        /// The settings are fixed up before saving, so a blank PostableType is replaced by T's
        /// entity name before it is written.
        /// </summary>
        public static void SavePostableSettings<T>(PostableSettings settings) where T: Entity, IPostable =>
            new GlobalConfiguration<PostableSettings>(typeof(T).Name).Save(FixPostableSettings(typeof(T), settings));

        private static TSettings FixPosterSettings<TPostable, TSettings>(TSettings settings)
            where TPostable: IPostable
            where TSettings: PosterSettings, new()
        {
            if (String.IsNullOrWhiteSpace(settings.PostableType))
            {
                settings.PostableType = CoreUtils.EntityName(typeof(TPostable));
            }

            return settings;
        }

        /// <summary>
        /// Keyed by typeof(TPostable).Name, with TSettings as the stored type. The loaded object
        /// gets the same PostableType fix-up.
        /// </summary>
        public static TSettings LoadPosterSettings<TPostable, TSettings>()
            where TPostable : IPostable
            where TSettings : PosterSettings, new()
            => FixPosterSettings<TPostable, TSettings>(new GlobalConfiguration<TSettings>(typeof(TPostable).Name).Load(true));
        
        /// <summary>
        /// Looked up once when the class initialises. Single needs exactly one public static
        /// generic method with this name, or the type initialiser throws.
        /// </summary>
        private static System.Reflection.MethodInfo _loadPosterSettingsMethod = 
            typeof(PosterUtils).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(x => x.Name == "LoadPosterSettings" && x.IsGenericMethod).Single();

        /// <summary>
        /// Lets callers that only hold Type objects reach the generic loader. MakeGenericMethod
        /// rejects types that break its constraints, and Invoke wraps any exception from the loader
        /// in a TargetInvocationException.
        /// </summary>
        public static PosterSettings LoadPosterSettings(Type TPostable, Type TSettings) =>
            _loadPosterSettingsMethod.MakeGenericMethod(TPostable, TSettings).Invoke(null, Array.Empty<object>()) as PosterSettings;
        
        public static void SavePosterSettings<TPostable, TSettings>(TSettings settings)
            where TPostable : IPostable
            where TSettings : PosterSettings, new()
            => new GlobalConfiguration<TSettings>(typeof(TPostable).Name).Save(FixPosterSettings<TPostable, TSettings>(settings));

        private static System.Reflection.MethodInfo _savePosterSettingsMethod = 
            typeof(PosterUtils).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(x => x.Name == "SavePosterSettings" && x.IsGenericMethod).Single();

        /// <summary>
        /// The settings object must be assignable to TSettings, or Invoke throws.
        /// </summary>
        public static void SavePosterSettings(Type TPostable, Type TSettings, PosterSettings settings) =>
            _savePosterSettingsMethod.MakeGenericMethod(TPostable, TSettings).Invoke(null, new object[] {settings});
        
        private static System.Reflection.MethodInfo _loadGlobalPosterSettingsMethod = 
            typeof(PosterUtils).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(x => x.Name == "LoadGlobalPosterSettings" && x.IsGenericMethod).Single();
        
        public static IGlobalPosterSettings LoadGlobalPosterSettings(Type TGlobalSettings) => 
            _loadGlobalPosterSettingsMethod.MakeGenericMethod(TGlobalSettings).Invoke(null, Array.Empty<object>()) as IGlobalPosterSettings;

        /// <summary>
        /// The key is the same constant on every call, not a postable type name.
        /// </summary>
        public static TGlobalSettings LoadGlobalPosterSettings<TGlobalSettings>() 
            where TGlobalSettings : BaseObject, IGlobalPosterSettings, new()
            => new GlobalConfiguration<TGlobalSettings>("").Load(true);

        public static void SaveGlobalPosterSettings<TGlobalSettings>(TGlobalSettings settings)
            where TGlobalSettings : BaseObject, IGlobalPosterSettings, new()
            => new GlobalConfiguration<TGlobalSettings>("").Save(settings);

        private static System.Reflection.MethodInfo _saveGlobalPosterSettingsMethod = 
            typeof(PosterUtils).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(x => x.Name == "SaveGlobalPosterSettings" && x.IsGenericMethod).Single();

        public static void SaveGlobalPosterSettings(Type TGlobalSettings, IGlobalPosterSettings settings) =>
            _saveGlobalPosterSettingsMethod.MakeGenericMethod(TGlobalSettings).Invoke(null, new object[] {settings});

        #endregion
        
        #region Poster Utilities

        private static Type[] _posters = null;
        /// <summary>
        /// On the first call, caches every non-generic class in CoreUtils.Entities that implements
        /// IPoster&lt;,&gt;. Later calls return the same array.
        /// </summary>
        public static Type[] GetPosters()
        {
            if (_posters == null)
            {
                _posters = CoreUtils.Entities.Where(x => x.IsClass && !x.IsGenericType && CoreUtils.HasInterface(x, typeof(IPoster<,>))).ToArray();
            }

            return _posters;
        }

        /// <summary>
        /// Returns the first cached poster assignable to TPoster, in cache order, and throws when
        /// there is none.
        /// </summary>
        public static Type GetPoster(Type TPoster)
        {
            var poster = GetPosters().Where(x => TPoster.IsAssignableFrom(x)).FirstOrDefault();
            if (poster == null)
            {
                throw new Exception($"No poster of type {TPoster}.");
            }
            return poster;
        }

        /// <summary>
        /// Matches by CoreUtils.EntityName and returns null, rather than throwing, when no poster
        /// has that name.
        /// </summary>
        public static Type GetPoster(string posterType)
        {
            var posters = GetPosters();
            if (posters == null) return null;

            return posters.FirstOrDefault(x => CoreUtils.EntityName(x) == posterType);
        }

#pragma warning disable CS0618
        /// <summary>
        /// Decides whether an item that is already Posted must be posted again. When it must, its
        /// status is set to RequiresRepost and the method returns true.
        /// </summary>
        public static bool CheckPostedStatus<T>(PostableSettings settings, T item) where T: BaseObject
        {
            if(!(item is IPostable post)) return false;
            // Only items currently Posted qualify, and not when the item reports an original value
            // for PostedStatus.
            if(post.PostedStatus != PostedStatus.Posted || (item != null && item.HasOriginalValue("PostedStatus"))) return false;
            settings = FixPostableSettings(typeof(T), settings);
            if(CoreUtils.IsNullOrWhiteSpace(settings.PosterType)) return false;
            
            var poster = GetPoster(settings.PosterType);
            if (poster == null) return false;
            
            // The second type argument of IAutoRefreshPoster<,> names a refresher class, created
            // through its parameterless constructor. It is used only if it implements
            // IAutoRefresher<T>.
            var autoRefresh = CoreUtils.GetInterfaceDefinition(poster, typeof(IAutoRefreshPoster<,>));
            if (autoRefresh != null && Activator.CreateInstance(autoRefresh.GenericTypeArguments[1]) is IAutoRefresher<T> refresher)
            {
                if (refresher.ShouldRepost(item))
                {
                    post.PostedStatus = PostedStatus.RequiresRepost;
                    return true;
                }
            }
            
            return false;
        }
#pragma warning restore CS0618
        
        #endregion
        
        #region Post
        
        /// <summary>
        /// Builds a fresh engine for T from the saved settings on every call and lets it process
        /// the model.
        /// </summary>
        public static IPostResult<T> Process<T>(IDataModel<T> model) where T: Entity, IPostable, IRemotable, IPersistent, new()
            => CreateEngine<T>().Process(model);

        #endregion

        public static IPullResult<T> Pull<T>() where T : Entity, IPostable, IRemotable, IPersistent, new()
        {
            var engine = CreateEngine<T>();
            // Pulling needs an engine that also implements IPullerEngine<T>. For engines built on
            // IPullerEngine<T, TPoster>, this is the logging wrapper around DoPull unless they
            // supply their own Pull.
            if (engine is IPullerEngine<T> puller) return puller.Pull();
            // Otherwise the exception names the poster type when the engine's IPosterEngine<,,>
            // definition is found.
            var td = CoreUtils.GetInterfaceDefinition(engine.GetType(), typeof(IPosterEngine<,,>));
            if (td != null) throw new Postable.InvalidPullerException(typeof(T), td.GenericTypeArguments[1]);
            throw new Postable.InvalidPullerException(typeof(T));
        }
    }
}
