using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace ObmeLor.Core;

/// <summary>
/// Shared helpers: the register of known classes, application folders, logging, and small
/// string, type, property-path and collection utilities (see the other CoreUtils.*.cs parts).
/// </summary>
public static partial class CoreUtils
{
    /// <summary>
    /// An ID with every bit set. Filters compare against it to match no ordinary row, and
    /// selections use it to stand for "all".
    /// </summary>
    public static readonly Guid FullGuid = new("ffffffff-ffff-ffff-ffff-ffffffffffff");

    /// <summary>
    /// Default margin for the IsEffectively comparisons of doubles.
    /// </summary>
    public const double TOLERANCE = 0.0001;

    /// <summary>
    /// Set from the database settings at start; empty means no Google services are used.
    /// </summary>
    public static string GoogleAPIKey { get; set; } = "";

    /// <summary>
    /// No Syncfusion key is held here, whatever the version.
    /// </summary>
    public static string SyncfusionLicense(SyncfusionVersion version) => "";

    #region Class register

    private static readonly ConcurrentDictionary<string, Type> _entities = new();
    private static readonly ConcurrentDictionary<Assembly, bool> _assemblies = new();

    /// <summary>
    /// Every type of the assemblies passed to RegisterClasses.
    /// </summary>
    public static IEnumerable<Type> Entities => _entities.Values;

    /// <summary>
    /// Adds the types of each assembly to Entities, once per assembly, then runs the
    /// RegisterClasses method of each class there marked [LibraryInitializer]. With no
    /// assemblies, the core assembly is registered.
    /// </summary>
    public static void RegisterClasses(params Assembly[] assemblies)
    {
        if (assemblies.Length == 0)
            assemblies = [typeof(CoreUtils).Assembly];
        foreach (var assembly in assemblies)
        {
            // Marked before the initializers run, so an initializer that registers its own
            // assembly again returns at once.
            if (!_assemblies.TryAdd(assembly, true))
                continue;
            var types = IterateTypes(assembly).ToArray();
            foreach (var type in types)
                _entities.TryAdd(EntityName(type), type);
            foreach (var type in types.Where(x => x.GetCustomAttribute<LibraryInitializer>() != null))
                type.GetMethod("RegisterClasses", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);
        }
    }

    /// <summary>
    /// The types of an assembly; types that cannot be loaded here are left out.
    /// </summary>
    public static IEnumerable<Type> IterateTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }

    public static List<Type> TypeList(Func<Type, bool> predicate) => Entities.Where(predicate).ToList();

    public static List<Type> TypeList(this IEnumerable<Assembly> assemblies, Func<Type, bool> predicate) =>
        assemblies.SelectMany(IterateTypes).Where(predicate).ToList();

    public static List<Type> TypeList(Assembly assembly, Func<Type, bool> predicate) => TypeList([assembly], predicate);

    /// <summary>
    /// The full name of the type; GetEntity turns it back into the type.
    /// </summary>
    public static string EntityName(this Type type) => type.FullName ?? type.Name;

    public static string EntityName<T>() => EntityName(typeof(T));

    /// <summary>
    /// Looks the name up among the registered classes, then among all loaded types; null if
    /// nothing has that name.
    /// </summary>
    public static Type? GetEntity(this string entityName)
    {
        if (string.IsNullOrWhiteSpace(entityName))
            return null;
        if (_entities.TryGetValue(entityName, out var type))
            return type;
        return Type.GetType(entityName)
               ?? AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(entityName)).FirstOrDefault(x => x != null);
    }

    public static Type? GetEntityOrNull(string? entityName) => GetEntity(entityName ?? "");

    public static bool TryGetEntity(string? entityName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Type? type)
    {
        type = GetEntityOrNull(entityName);
        return type != null;
    }

    /// <summary>
    /// The licence check at database start reads License and UserTracking rows, so the assembly
    /// holding those classes must be registered before the provider's tables are built.
    /// </summary>
    public static void CheckLicensing() => RegisterClasses(typeof(License).Assembly);

    #endregion

    #region Folders and version

    private static string AppName => Assembly.GetEntryAssembly()?.GetName().Name ?? "ObmeLor";

    /// <summary>
    /// This program's folder in the user's application data, created if missing.
    /// </summary>
    public static string GetPath() =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), AppName)).FullName;

    /// <summary>
    /// The named folder (this program's by default) in the machine-wide application data; those
    /// who write there create it.
    /// </summary>
    public static string GetCommonAppData(string? name = null) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name ?? AppName);

    /// <summary>
    /// Today's log in GetPath(), named as LogFileLogger names it.
    /// </summary>
    public static string GetLogFile() => Path.Combine(GetPath(), $"{DateTime.Today:yyyy-MM-dd}.log");

    /// <summary>
    /// The text of version.txt beside the program, or "???" for a build that has none.
    /// </summary>
    public static string GetVersion()
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : "???";
    }

    #endregion

    #region Logging

    /// <summary>
    /// The messages of the exception and its inner exceptions, then the stack trace.
    /// </summary>
    public static string FormatException(this Exception exception)
    {
        var messages = new List<string>();
        for (var e = exception; e != null; e = e.InnerException)
            messages.Add(e.Message);
        return string.Join("\n", messages) + "\n" + exception.StackTrace;
    }

    public static void LogException(this string userid, Exception exception, string? message = null, Logger? logger = null)
    {
        var text = string.IsNullOrWhiteSpace(message) ? FormatException(exception) : $"{message}\n{FormatException(exception)}";
        if (logger != null)
            logger.Send(LogType.Error, userid, text);
        else
            Logger.Send(LogType.Error, userid, text);
    }

    public static void LogException(this Exception exception, string userid = "", string? message = null) =>
        LogException(userid, exception, message);

    /// <summary>
    /// Logs the task's exception if it fails; the caller does not wait for it.
    /// </summary>
    public static void LogIfFail(this Task task) =>
        task.ContinueWith(t => LogException("", t.Exception!), TaskContinuationOptions.OnlyOnFaulted);

    #endregion

    #region Strings

    public static bool IsNullOrWhiteSpace(this string? value) => string.IsNullOrWhiteSpace(value);

    public static string Format(this string format, params object?[] args) => string.Format(format, args);

    public static string? NotWhiteSpaceOr(this string? value, string? alternative = null) =>
        string.IsNullOrWhiteSpace(value) ? alternative : value;

    public static string? Truncate(this string? value, int length) =>
        value != null && value.Length > length ? value[..length] : value;

    /// <summary>
    /// "JobStatus" gives "Job Status" and "DFLayoutField" gives "DF Layout Field".
    /// </summary>
    public static string SplitCamelCase(this string? value) =>
        Regex.Replace(value ?? "", "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    /// <summary>
    /// SplitCamelCase with underscores as spaces and runs of spaces made single.
    /// </summary>
    public static string Neatify(this string? value) =>
        Regex.Replace(SplitCamelCase(value?.Replace('_', ' ')), @"\s+", " ").Trim();

    /// <summary>
    /// The text of an HTML fragment, with line and paragraph breaks kept as new lines.
    /// </summary>
    public static string StripHTML(this string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "";
        var document = new HtmlDocument();
        document.LoadHtml(Regex.Replace(html, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase));
        return HtmlEntity.DeEntitize(document.DocumentNode.InnerText).Trim();
    }

    /// <summary>
    /// Replaces every character that a file name may not hold, on any system, with '_'.
    /// </summary>
    public static string SanitiseFileName(this string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || "\\/:*?\"<>|".Contains(c) ? '_' : c));

    /// <summary>
    /// The first letter of each word in upper case, so "Annual Leave" gives "AL"; "??" when
    /// there is none.
    /// </summary>
    public static string Codify(string? name)
    {
        var result = string.Concat((name ?? "").ToUpper().Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x[0]));
        return string.IsNullOrWhiteSpace(result) ? "??" : result;
    }

    public static bool IsBase64String(string value) =>
        !string.IsNullOrEmpty(value) && Convert.TryFromBase64String(value, new byte[value.Length], out _);

    public static string RandomHexString(int length) => RandomNumberGenerator.GetHexString(length);

    /// <summary>
    /// CRC-32 of the data as eight hex digits.
    /// </summary>
    public static string CalculateCRC(this byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return (~crc).ToString("X8");
    }

    #endregion

    private static long _lastSequence;

    /// <summary>
    /// A sequence number from the clock's ticks, always above the last one given out.
    /// </summary>
    public static long GenerateSequence()
    {
        long last, next;
        do
        {
            last = Interlocked.Read(ref _lastSequence);
            next = Math.Max(last + 1, DateTime.Now.Ticks);
        } while (Interlocked.CompareExchange(ref _lastSequence, next, last) != last);
        return next;
    }
}
