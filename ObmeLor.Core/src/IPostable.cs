/*
 * Records the posting of entities into accounting and drives that posting. IPostable's default
 * Post and FailPost methods stamp the time, status and note on an entity. The typed settings
 * interfaces forward to their non-generic forms, and any value of the wrong type is silently
 * ignored. PostableSettings raises change notifications only when a value actually differs.
 * PosterEngine builds its poster, loads and caches its settings, then in Process runs BeforePost,
 * loads and checks the model, calls DoProcess and AfterPost, and saves the results; on most errors
 * it marks every loaded row as failed.
 */
using System.Xml.Serialization;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core.Postable;

namespace ObmeLor.Core;

/// <summary>
/// Post and FailPost are default interface methods, so a class implementing IPostable does not
/// expose them itself; they can only be called through an IPostable-typed reference.
/// </summary>
public interface IPostable : IPostableFragment
{
    /// <summary>
    /// Normal timestamp;  time the entity was posted into accounting
    /// </summary>
    public DateTime Posted { get; set; }

    /// <summary>
    /// PostStatus indicating current status of the entity, used to render out an icon in the
    /// View.
    /// </summary>
    public PostedStatus PostedStatus { get; set; }

    /// <summary>
    /// Normal notes field;  user specified notes about a poster failure.
    /// </summary>
    public string PostedNote { get; set; }

    /// <summary>
    /// Posts an entity into accounting;  updates the fields in the entity as required.
    /// </summary>
    public void Post()
    {
        // Both outcomes stamp Posted with DateTime.Now, which is local time, so a failed attempt
        // also updates the timestamp.
        Posted = DateTime.Now;
        PostedStatus = PostedStatus.Posted;
        // Clears any note left by an earlier failed attempt.
        PostedNote = "";
    }

    /// <summary>
    /// Set a post as failed;  update fields in the entity as required.
    /// </summary>
    /// <param name="note">Reason for postfailure</param>
    public void FailPost(string note)
    {
        Posted = DateTime.Now;
        PostedStatus = PostedStatus.PostFailed;
        PostedNote = note;
    }
}


public interface IGlobalSettingsPoster<TGlobalSettings>: IGlobalSettingsPoster 
    where TGlobalSettings: BaseObject, IGlobalPosterSettings
{
    public new TGlobalSettings? GlobalSettings { get; set; }
    
    IGlobalPosterSettings? IGlobalSettingsPoster.GlobalSettings {
        get => GlobalSettings;
        set
        {
            // A null value or a settings object of another type fails this pattern match, so
            // GlobalSettings keeps its old value and no error is raised.
            if (value is TGlobalSettings settings)
                GlobalSettings = settings;
        }
    }
}

public class PostableSettings: BaseObject, IGlobalConfigurationSettings
{
    private string _type = "";
    [NullEditor]
    public string PostableType
    {
        get => _type;
        set
        {
            // Every setter returns early on an equal value, so OnPropertyChanged fires only for a
            // real change and carries both the before and after values.
            if (string.Equals(_type, value, StringComparison.Ordinal))
                return;
            var before = _type;
            _type = value;
            OnPropertyChanged(nameof(PostableType), before, _type);
        }
    }
    
    [ComboLookupEditor(typeof(PosterTypeLookup))]
    [EditorSequence(1)]
    public string PosterType
    {
        get => _posterType;
        set
        {
            if (string.Equals(_posterType, value, StringComparison.Ordinal))
                return;
            var before = _posterType;
            _posterType = value;
            OnPropertyChanged(nameof(PosterType), before, _posterType);
        }
    }

    /// <summary>
    /// _posterType and _buttonName start as null, while _type starts as "". Assigning "" to
    /// PosterType therefore still raises a change, because the ordinal comparison of null with ""
    /// is false.
    /// </summary>
    private string _posterType;
    

    [TextBoxEditor]
    [EditorSequence(2)]
    public string ButtonName
    {
        get => _buttonName;
        set
        {
            if (string.Equals(_buttonName, value, StringComparison.Ordinal))
                return;
            var before = _buttonName;
            _buttonName = value;
            OnPropertyChanged(nameof(ButtonName), before, _buttonName);
        }
    }

    private string _buttonName;
    
    /// <summary>
    /// Thumbnail has no setter; its instance comes from InitializeField, which receives the backing
    /// field by ref together with the property name.
    /// </summary>
    [EditorSequence(3)]
    public ImageDocumentLink Thumbnail => this.InitializeField(ref _thumbnail, nameof(Thumbnail));

    private ImageDocumentLink _thumbnail;

    [EditorSequence(4)]
    [CheckBoxEditor]
    public bool ShowClearButton
    {
        get => _showClearButton;
        set
        {
            if (_showClearButton == value)
                return;
            var before = _showClearButton;
            _showClearButton = value;
            OnPropertyChanged(nameof(ShowClearButton), before, _showClearButton);
        }
    }

    /// <summary>
    /// Both buttons default to shown, so settings that never assign these flags display them.
    /// </summary>
    private bool _showClearButton = true;

    [EditorSequence(5)]
    [CheckBoxEditor]
    [Caption("Show Import Button")]
    public bool ShowPullButton
    {
        get => _showPullButton;
        set
        {
            if (_showPullButton == value)
                return;
            var before = _showPullButton;
            _showPullButton = value;
            OnPropertyChanged(nameof(ShowPullButton), before, _showPullButton);
        }
    }

    private bool _showPullButton = true;
}


public interface IGlobalSettingsPosterEngine<TPoster, TGlobalSettings>: IGlobalSettingsPosterEngine
    where TPoster : IGlobalSettingsPoster<TGlobalSettings>
    where TGlobalSettings : BaseObject, IGlobalPosterSettings, new()
{
    public new TGlobalSettings? GetGlobalSettings() => PosterUtils.LoadGlobalPosterSettings<TGlobalSettings>();

    public new void SaveGlobalSettings(TGlobalSettings settings) =>
        PosterUtils.SaveGlobalPosterSettings(settings);

    IGlobalPosterSettings IGlobalSettingsPosterEngine.GetGlobalSettings()
    {
        return GetGlobalSettings();
    }

    void IGlobalSettingsPosterEngine.SaveGlobalSettings(IGlobalPosterSettings settings)
    {
        // Settings of another type are not saved, and no error is raised.
        if (settings is TGlobalSettings _settings)
            SaveGlobalSettings(_settings);
    }
}

public abstract class PosterEngine<TPostable, TPoster, TSettings> : IPosterEngine<TPostable, TPoster, TSettings>
    where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
    where TPoster : class, IPoster<TPostable, TSettings>
    where TSettings : PosterSettings, new()
{
    protected TPoster Poster;
    private TSettings? _settings;

    /// <summary>
    /// The concrete poster type is resolved by PosterUtils.GetPoster once for each closed generic
    /// PosterEngine type, in the static initializer. An exception thrown there surfaces as a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Type PosterType = PosterUtils.GetPoster(typeof(TPoster));
    
    public PosterEngine()
    {
        // CreatePoster is virtual and is called from this constructor, so an override runs before
        // the derived class's constructor body has set its own fields.
        Poster = CreatePoster();
        
        
    }
    
    protected virtual TPoster? CreatePoster()
    {
        // PosterType must be assignable to TPoster. Otherwise the as cast yields null and the
        // Settings assignment that follows throws.
        var poster = Activator.CreateInstance(PosterType) as TPoster;
        poster!.Settings = GetSettings();
        // Global settings are pushed only when both this engine and the poster implement the
        // non-generic global-settings interfaces.
        if (this is IGlobalSettingsPosterEngine configurablePoster 
            &&
            poster is IGlobalSettingsPoster configPoster
            )
            configPoster.GlobalSettings = configurablePoster.GetGlobalSettings();
        return poster;
    }

    protected TSettings? GetSettings()
    {
        // The first call loads the settings and later calls reuse the cached object. SaveSettings
        // replaces the cache, so later reads see the saved object without reloading it.
        if (_settings == null)
            _settings = PosterUtils.LoadPosterSettings<TPostable, TSettings>();

        return _settings;
    }

    protected void SaveSettings(TSettings settings)
    {
        _settings = settings;
        PosterUtils.SavePosterSettings<TPostable, TSettings>(_settings);
    }


    protected abstract IPostResult<TPostable> DoProcess(IDataModel<TPostable> model);

    protected string? GetScript()
    {
        var settings = GetSettings();
        // When ScriptEnabled is false, null is returned even if Script holds text.
        if (!settings.ScriptEnabled)
            return null;

        return settings.Script;
    }

    private static void SetFailed(IList<TPostable> entities)
    {
        foreach (var entity in entities)
        {
            entity.PostedStatus = PostedStatus.PostFailed;
            entity.PostedNote = "Post failed.";
        }

        // All entities are saved in one call, with a fixed note recorded for the change.
        new Client<TPostable>().Save(entities, "Post failed by user.");
    }

    public IPostResult<TPostable>? Process(IDataModel<TPostable> model)
    {
        // If BeforePost returns false, Process returns null before the model is touched, so no
        // load or save happens.
        if (!BeforePost(model))
            return null;
        
        // Ensure the Model contains the Posted Columns;  a bit gross, but it works.
        model.GetColumns<TPostable>()?
            .Add<PostedStatus>(x => x.PostedStatus)
            .Add<DateTime>(x => x.Posted)
            .Add<string>(x => x.PostedNote);

        // The model is loaded after the posted columns are added, so the PostedStatus check below
        // can read them.
        model.LoadModel();

        var table = model.GetTable<TPostable>();

        if (!table.Rows.Any())
            throw new EmptyPostException();

        // A single row that is already Posted rejects the whole batch before DoProcess runs. For
        // example, with three rows of which one is Posted, RepostedException is thrown and none of
        // the rows is processed.
        if (table.Rows.Any(x => x.Get<TPostable, PostedStatus>(x => x.PostedStatus) == PostedStatus.Posted))
            throw new RepostedException();

        try
        {
            var result = DoProcess(model);

            AfterPost(model, result);

            // The posted entities are saved first. Then each fragment group is saved through a
            // client created for that group's type.
            Client.Save(result.PostedEntities, "Posted by user.");
            foreach (var (type, fragments) in result.Fragments)
                Client.Create(type).Save(fragments.Cast<Entity>(), "");

            return result;
        }
        catch (PostCancelledException)
        {
            // A cancelled post marks every loaded row as failed before rethrowing.
            SetFailed(table.ToObjects<TPostable>().ToList());
            throw;
        }
        catch (MissingSettingException)
        {
            // Missing-setting and message exceptions are rethrown without being logged and without
            // marking any rows as failed.
            throw;
        }
        catch (PostFailedMessageException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception, including one thrown from AfterPost or from the saves, is
            // logged and marks all loaded rows as failed before being rethrown.
            Logger.Send(LogType.Error, "", $"Post Failed: {CoreUtils.FormatException(exception)}");
            SetFailed(table.ToObjects<TPostable>().ToList());
            throw;
        }
    }

    public abstract bool BeforePost(IDataModel<TPostable> model);

    public abstract void AfterPost(IDataModel<TPostable> model, IPostResult<TPostable> result);
}
