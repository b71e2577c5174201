/*
 * Turns SVG icon files embedded under /Resources/lucide in the PRS.Shared assembly into frozen WPF
 * DrawingImage objects, and keeps each result for reuse. Every load goes through Open, which
 * builds a pack URI and fetches the resource stream, and then Parse, which converts the SVG with
 * SharpVectors, optionally wraps it in a transparent margin through Pad, and freezes it. The three
 * Get overloads take a file name at run time and cache in their own ConcurrentDictionary, keyed by
 * name, by name with colour and margin, or by name with margin. The tinted overload rewrites the
 * SVG text to inject a CSS rule before parsing. Each named static property wraps a Lazy that calls
 * Load once for a fixed file, apart from those dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace PRS.Shared;

/// <summary>
/// The class holds no instance state: everything lives in the static dictionaries and Lazy fields.
/// These are filled on demand, and nothing in the class removes entries, so every image built stays
/// referenced for the life of the process.
/// </summary>
public static class Lucide
{
    /// <summary>
    /// One settings object is passed to every FileSvgReader that Parse creates, so it governs the
    /// conversion of every icon, whether it is named, tinted or padded.
    /// </summary>
    private static readonly WpfDrawingSettings _drawingSettings = new WpfDrawingSettings
    {
        IncludeRuntime = true,
        TextAsGeometry = false
    };

    /// <summary>
    /// Backs Get(name) only. Keys are the exact strings callers pass, compared with the default
    /// ordinal, case-sensitive string comparer, so "Bell" and "bell" would occupy separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> _cache = new();
    /// <summary>
    /// Keyed by (name, colour, margin). The colour is compared as a plain string, so "#FFF" and
    /// "#ffffff" are two entries although CSS renders them alike. The margin is compared as a
    /// double, so 1 and 1.0 share an entry but 1 and 1.0000001 do not.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, string, double), ImageSource> _tinted = new();
    /// <summary>
    /// Keyed by (name, margin) for Get(name, margin). Entries here never share instances with
    /// _cache, even when the margin is zero.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, double), ImageSource> _padded = new();

    private static Stream Open(string filename) =>
        (Application.GetResourceStream(new Uri("pack://application:,,,/PRS.Shared;component" + filename, UriKind.Absolute))
            ?? throw new InvalidOperationException("Lucide icon not found: " + filename)).Stream;

    /// <summary>
    /// Converts one SVG stream into a frozen image. A new FileSvgReader is made on each call, so
    /// concurrent GetOrAdd factories or Lazy loads for different icons never share a reader
    /// instance.
    /// </summary>
    private static ImageSource Parse(Stream stream, double margin = 0)
    {
        var converter = new FileSvgReader(_drawingSettings, false);
        // Reads from the stream's current position. Every caller passes a freshly opened resource
        // stream or a new MemoryStream, so reading starts at the beginning.
        var drawing = converter.Read(stream);
        // With the default margin of 0, Pad returns the converted drawing unchanged, which is the
        // path Load and every named property take.
        var image = new DrawingImage(Pad(drawing, margin));
        // Freezing makes the image and the drawing it holds immutable, and WPF only lets a
        // Freezable be used from threads other than its creator once it is frozen. Because a cache
        // factory may run on any calling thread and the same instance is then handed to every
        // caller, this step lets any UI thread display it. Callers cannot modify the result and
        // would need Clone to change it.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Enlarges the drawing's reported bounds by margin on every side with an invisible rectangle.
    /// Since a DrawingImage takes its size from its drawing's bounds, the icon then occupies a
    /// smaller share of whatever box it is stretched into. Example: bounds at (2,2) of size 20x20
    /// with margin 4 become a rectangle at (-2,-2) of size 28x28, so the artwork fills 20/28 of
    /// each side.
    /// </summary>
    private static Drawing Pad(Drawing drawing, double margin)
    {
        // A zero or negative margin leaves the drawing as it is rather than shrinking its bounds.
        // So Get(name, -3) looks like Get(name, 0), although each is cached under its own key.
        if (margin <= 0)
        {
            return drawing;
        }
        var group = new DrawingGroup();
        // The transparent fill makes the rectangle count toward the group's bounds while painting
        // nothing, and the null pen keeps a stroke from widening it further. It is added before
        // the icon, so it sits beneath it.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(Rect.Inflate(drawing.Bounds, margin, margin))));
        group.Children.Add(drawing);
        return group;
    }

    /// <summary>
    /// Opens the file, parses it without a margin, and disposes the stream once Parse returns. This
    /// is the loader behind Get(name) and every named property.
    /// </summary>
    private static ImageSource Load(string filename)
    {
        using var stream = Open(filename);
        return Parse(stream);
    }

    /// <summary>
    /// The name is the file's base name without ".svg", written with the file's hyphens, for
    /// example "archive-x" and not the property name "archive_x". A null name makes
    /// ConcurrentDictionary throw ArgumentNullException. When threads first ask for the same name
    /// at once, the factory may run more than once, but only one image is stored and returned to
    /// all of them. A failed load stores nothing, so the next call tries again. The result is a
    /// different instance from the matching named property.
    /// </summary>
    public static ImageSource Get(string name) =>
        _cache.GetOrAdd(name, n => Load("/Resources/lucide/" + n + ".svg"));

    /// <summary>
    /// Builds a recoloured, optionally padded copy by editing the SVG text before conversion. The
    /// colour is placed verbatim into a CSS declaration without escaping, so it must be a single
    /// CSS colour value such as "#1E88E5" or "red". A different colour string or margin produces
    /// and caches a separate image.
    /// </summary>
    public static ImageSource Get(string name, string colour, double margin = 0) =>
        _tinted.GetOrAdd((name, colour, margin), key =>
        {
            // Reads the file afresh for every new key instead of reusing anything from _cache,
            // because the untinted text has to be edited before parsing.
            using var stream = Open("/Resources/lucide/" + key.Item1 + ".svg");
            // StreamReader detects a byte order mark and otherwise decodes as UTF-8. ReadToEnd
            // takes the whole file into memory as one string.
            using var reader = new StreamReader(stream);
            // Malformed SVG makes XDocument.Parse throw XmlException, which leaves the GetOrAdd
            // call without storing anything for this key.
            var xml = XDocument.Parse(reader.ReadToEnd());
            // `number` is the root element's namespace. Creating the style element in that
            // namespace makes it a sibling element of the same vocabulary as the shapes it styles,
            // rather than an element with no namespace that an SVG reader would not treat as a
            // style element.
            var number = xml.Root?.Name.Namespace
                ?? throw new InvalidOperationException("Lucide icon has no root element: " + key.Item1);
            // AddFirst places the stylesheet ahead of every shape in the document. The attribute
            // selectors match any element whose stroke or fill attribute value begins with "#", so
            // hex colours are replaced, while values such as "none" or "currentColor" do not match
            // and stay as they are. Under SVG's cascade, a stylesheet rule outranks a presentation
            // attribute. With colour "red", the doubled braces of the interpolated string give the
            // text [stroke^="#"] { stroke: red; } [fill^="#"] { fill: red; }.
            xml.Root!.AddFirst(new XElement(number + "style",
                new XAttribute("type", "text/css"),
                $"[stroke^=\"#\"] {{ stroke: {key.Item2}; }} [fill^=\"#\"] {{ fill: {key.Item2}; }}"));
            // XDocument.ToString() leaves out any XML declaration, so the UTF-8 bytes written here
            // carry no conflicting encoding label when they are read back.
            using var tinted = new MemoryStream(Encoding.UTF8.GetBytes(xml.ToString()));
            // The margin from the key is passed through, so padding is applied after the
            // recoloured SVG has been converted.
            return Parse(tinted, key.Item3);
        });

    /// <summary>
    /// Same file path and conversion as Get(name), plus Pad, cached separately in _padded. A margin
    /// of 0 therefore yields an image that looks the same as Get(name) but is a distinct instance,
    /// loaded and held a second time.
    /// </summary>
    public static ImageSource Get(string name, double margin) =>
        _padded.GetOrAdd((name, margin), key =>
        {
            using var stream = Open("/Resources/lucide/" + key.Item1 + ".svg");
            return Parse(stream, key.Item2);
        });

    /// <summary>
    /// Each named property reads a Lazy whose factory calls Load for one fixed file. The first read
    /// loads and freezes the image, and later reads return that same instance. Lazy's default
    /// thread-safety mode runs the factory only once, even with concurrent first readers. If Load
    /// throws, for example because the resource is missing or the SVG is invalid, the Lazy keeps
    /// that exception and rethrows it on every later read, unlike the Get caches, which retry.
    /// </summary>
    public static ImageSource activity        { get => _activity.Value; }
    /// <summary>
    /// All these Lazy wrappers are created when the class's static fields are initialised, which
    /// reads no files. Declaring each one after its property causes no problem, because a property
    /// body only runs after static initialisation has finished.
    /// </summary>
    private static readonly Lazy<ImageSource> _activity = new(() =>
        Load("/Resources/lucide/activity.svg"));
    public static ImageSource archive         { get => _archive.Value; }
    private static readonly Lazy<ImageSource> _archive = new(() =>
        Load("/Resources/lucide/archive.svg"));
    /// <summary>
    /// Property names turn the file's hyphens into underscores. Here archive_x reads archive-x.svg,
    /// so the run-time equivalent is Get("archive-x").
    /// </summary>
    public static ImageSource archive_x       { get => _archive_x.Value; }
    private static readonly Lazy<ImageSource> _archive_x = new(() =>
        Load("/Resources/lucide/archive-x.svg"));
    public static ImageSource arrow_right_left { get => _arrow_right_left.Value; }
    private static readonly Lazy<ImageSource> _arrow_right_left = new(() =>
        Load("/Resources/lucide/arrow-right-left.svg"));
    public static ImageSource award           { get => _award.Value; }
    private static readonly Lazy<ImageSource> _award = new(() =>
        Load("/Resources/lucide/award.svg"));
    public static ImageSource badge           { get => _badge.Value; }
    private static readonly Lazy<ImageSource> _badge = new(() =>
        Load("/Resources/lucide/badge.svg"));
    public static ImageSource badge_check     { get => _badge_check.Value; }
    private static readonly Lazy<ImageSource> _badge_check = new(() =>
        Load("/Resources/lucide/badge-check.svg"));
    public static ImageSource ban             { get => _ban.Value; }
    private static readonly Lazy<ImageSource> _ban = new(() =>
        Load("/Resources/lucide/ban.svg"));
    public static ImageSource bar_chart_3     { get => _bar_chart_3.Value; }
    private static readonly Lazy<ImageSource> _bar_chart_3 = new(() =>
        Load("/Resources/lucide/bar-chart-3.svg"));
    public static ImageSource barcode         { get => _barcode.Value; }
    private static readonly Lazy<ImageSource> _barcode = new(() =>
        Load("/Resources/lucide/barcode.svg"));
    public static ImageSource bell            { get => _bell.Value; }
    private static readonly Lazy<ImageSource> _bell = new(() =>
        Load("/Resources/lucide/bell.svg"));
    public static ImageSource bell_ring       { get => _bell_ring.Value; }
    private static readonly Lazy<ImageSource> _bell_ring = new(() =>
        Load("/Resources/lucide/bell-ring.svg"));
    public static ImageSource blocks          { get => _blocks.Value; }
    private static readonly Lazy<ImageSource> _blocks = new(() =>
        Load("/Resources/lucide/blocks.svg"));
    public static ImageSource book_open       { get => _book_open.Value; }
    private static readonly Lazy<ImageSource> _book_open = new(() =>
        Load("/Resources/lucide/book-open.svg"));
    public static ImageSource boxes           { get => _boxes.Value; }
    private static readonly Lazy<ImageSource> _boxes = new(() =>
        Load("/Resources/lucide/boxes.svg"));
    public static ImageSource building        { get => _building.Value; }
    private static readonly Lazy<ImageSource> _building = new(() =>
        Load("/Resources/lucide/building.svg"));
    public static ImageSource building_2      { get => _building_2.Value; }
    private static readonly Lazy<ImageSource> _building_2 = new(() =>
        Load("/Resources/lucide/building-2.svg"));
    public static ImageSource calculator      { get => _calculator.Value; }
    private static readonly Lazy<ImageSource> _calculator = new(() =>
        Load("/Resources/lucide/calculator.svg"));
    public static ImageSource calendar        { get => _calendar.Value; }
    private static readonly Lazy<ImageSource> _calendar = new(() =>
        Load("/Resources/lucide/calendar.svg"));
    public static ImageSource calendar_check  { get => _calendar_check.Value; }
    private static readonly Lazy<ImageSource> _calendar_check = new(() =>
        Load("/Resources/lucide/calendar-check.svg"));
    public static ImageSource calendar_clock  { get => _calendar_clock.Value; }
    private static readonly Lazy<ImageSource> _calendar_clock = new(() =>
        Load("/Resources/lucide/calendar-clock.svg"));
    public static ImageSource calendar_cog    { get => _calendar_cog.Value; }
    private static readonly Lazy<ImageSource> _calendar_cog = new(() =>
        Load("/Resources/lucide/calendar-cog.svg"));
    public static ImageSource calendar_days   { get => _calendar_days.Value; }
    private static readonly Lazy<ImageSource> _calendar_days = new(() =>
        Load("/Resources/lucide/calendar-days.svg"));
    public static ImageSource calendar_plus   { get => _calendar_plus.Value; }
    private static readonly Lazy<ImageSource> _calendar_plus = new(() =>
        Load("/Resources/lucide/calendar-plus.svg"));
    public static ImageSource calendar_range  { get => _calendar_range.Value; }
    private static readonly Lazy<ImageSource> _calendar_range = new(() =>
        Load("/Resources/lucide/calendar-range.svg"));
    public static ImageSource camera          { get => _camera.Value; }
    private static readonly Lazy<ImageSource> _camera = new(() =>
        Load("/Resources/lucide/camera.svg"));
    public static ImageSource chart_column    { get => _chart_column.Value; }
    private static readonly Lazy<ImageSource> _chart_column = new(() =>
        Load("/Resources/lucide/chart-column.svg"));
    /// <summary>
    /// check_circle and circle_check both read check-circle.svg, each through its own Lazy. They
    /// yield two separate frozen images of the same drawing, so comparing them by reference gives
    /// false.
    /// </summary>
    public static ImageSource check_circle    { get => _check_circle.Value; }
    private static readonly Lazy<ImageSource> _check_circle = new(() =>
        Load("/Resources/lucide/check-circle.svg"));
    public static ImageSource check_square    { get => _check_square.Value; }
    private static readonly Lazy<ImageSource> _check_square = new(() =>
        Load("/Resources/lucide/check-square.svg"));
    public static ImageSource chevron_down    { get => _chevron_down.Value; }
    private static readonly Lazy<ImageSource> _chevron_down = new(() =>
        Load("/Resources/lucide/chevron-down.svg"));
    public static ImageSource chevron_first   { get => _chevron_first.Value; }
    private static readonly Lazy<ImageSource> _chevron_first = new(() =>
        Load("/Resources/lucide/chevron-first.svg"));
    public static ImageSource chevron_last    { get => _chevron_last.Value; }
    private static readonly Lazy<ImageSource> _chevron_last = new(() =>
        Load("/Resources/lucide/chevron-last.svg"));
    public static ImageSource chevron_left    { get => _chevron_left.Value; }
    private static readonly Lazy<ImageSource> _chevron_left = new(() =>
        Load("/Resources/lucide/chevron-left.svg"));
    public static ImageSource chevron_right   { get => _chevron_right.Value; }
    private static readonly Lazy<ImageSource> _chevron_right = new(() =>
        Load("/Resources/lucide/chevron-right.svg"));
    public static ImageSource chevron_up      { get => _chevron_up.Value; }
    private static readonly Lazy<ImageSource> _chevron_up = new(() =>
        Load("/Resources/lucide/chevron-up.svg"));
    public static ImageSource circle          { get => _circle.Value; }
    private static readonly Lazy<ImageSource> _circle = new(() =>
        Load("/Resources/lucide/circle.svg"));
    public static ImageSource circle_alert    { get => _circle_alert.Value; }
    private static readonly Lazy<ImageSource> _circle_alert = new(() =>
        Load("/Resources/lucide/circle-alert.svg"));
    /// <summary>
    /// Loads check-circle.svg, the same file as check_circle, so the file is parsed a second time
    /// when both properties are read.
    /// </summary>
    public static ImageSource circle_check    { get => _circle_check.Value; }
    private static readonly Lazy<ImageSource> _circle_check = new(() =>
        Load("/Resources/lucide/check-circle.svg"));
    public static ImageSource circle_dollar_sign { get => _circle_dollar_sign.Value; }
    private static readonly Lazy<ImageSource> _circle_dollar_sign = new(() =>
        Load("/Resources/lucide/circle-dollar-sign.svg"));
    public static ImageSource circle_dot      { get => _circle_dot.Value; }
    private static readonly Lazy<ImageSource> _circle_dot = new(() =>
        Load("/Resources/lucide/circle-dot.svg"));
    public static ImageSource circle_help     { get => _circle_help.Value; }
    private static readonly Lazy<ImageSource> _circle_help = new(() =>
        Load("/Resources/lucide/circle-help.svg"));
    public static ImageSource circle_plus     { get => _circle_plus.Value; }
    private static readonly Lazy<ImageSource> _circle_plus = new(() =>
        Load("/Resources/lucide/circle-plus.svg"));
    public static ImageSource circle_user     { get => _circle_user.Value; }
    private static readonly Lazy<ImageSource> _circle_user = new(() =>
        Load("/Resources/lucide/circle-user.svg"));
    public static ImageSource circle_user_round { get => _circle_user_round.Value; }
    private static readonly Lazy<ImageSource> _circle_user_round = new(() =>
        Load("/Resources/lucide/circle-user-round.svg"));
    public static ImageSource circle_x        { get => _circle_x.Value; }
    private static readonly Lazy<ImageSource> _circle_x = new(() =>
        Load("/Resources/lucide/circle-x.svg"));
    public static ImageSource clipboard_check { get => _clipboard_check.Value; }
    private static readonly Lazy<ImageSource> _clipboard_check = new(() =>
        Load("/Resources/lucide/clipboard-check.svg"));
    public static ImageSource clipboard_list  { get => _clipboard_list.Value; }
    private static readonly Lazy<ImageSource> _clipboard_list = new(() =>
        Load("/Resources/lucide/clipboard-list.svg"));
    public static ImageSource clock           { get => _clock.Value; }
    private static readonly Lazy<ImageSource> _clock = new(() =>
        Load("/Resources/lucide/clock.svg"));
    public static ImageSource clock_alert     { get => _clock_alert.Value; }
    private static readonly Lazy<ImageSource> _clock_alert = new(() =>
        Load("/Resources/lucide/clock-alert.svg"));
    public static ImageSource code_2          { get => _code_2.Value; }
    private static readonly Lazy<ImageSource> _code_2 = new(() =>
        Load("/Resources/lucide/code-2.svg"));
    public static ImageSource cog             { get => _cog.Value; }
    private static readonly Lazy<ImageSource> _cog = new(() =>
        Load("/Resources/lucide/cog.svg"));
    public static ImageSource coins           { get => _coins.Value; }
    private static readonly Lazy<ImageSource> _coins = new(() =>
        Load("/Resources/lucide/coins.svg"));
    public static ImageSource contact_round   { get => _contact_round.Value; }
    private static readonly Lazy<ImageSource> _contact_round = new(() =>
        Load("/Resources/lucide/contact-round.svg"));
    public static ImageSource container       { get => _container.Value; }
    private static readonly Lazy<ImageSource> _container = new(() =>
        Load("/Resources/lucide/container.svg"));
    public static ImageSource copy            { get => _copy.Value; }
    private static readonly Lazy<ImageSource> _copy = new(() =>
        Load("/Resources/lucide/copy.svg"));
    public static ImageSource credit_card     { get => _credit_card.Value; }
    private static readonly Lazy<ImageSource> _credit_card = new(() =>
        Load("/Resources/lucide/credit-card.svg"));
    public static ImageSource css             { get => _css.Value; }
    private static readonly Lazy<ImageSource> _css = new(() =>
        Load("/Resources/lucide/css.svg"));
    public static ImageSource database        { get => _database.Value; }
    private static readonly Lazy<ImageSource> _database = new(() =>
        Load("/Resources/lucide/database.svg"));
    public static ImageSource download        { get => _download.Value; }
    private static readonly Lazy<ImageSource> _download = new(() =>
        Load("/Resources/lucide/download.svg"));
    public static ImageSource eye             { get => _eye.Value; }
    private static readonly Lazy<ImageSource> _eye = new(() =>
        Load("/Resources/lucide/eye.svg"));
    public static ImageSource eye_off         { get => _eye_off.Value; }
    private static readonly Lazy<ImageSource> _eye_off = new(() =>
        Load("/Resources/lucide/eye-off.svg"));
    public static ImageSource factory         { get => _factory.Value; }
    private static readonly Lazy<ImageSource> _factory = new(() =>
        Load("/Resources/lucide/factory.svg"));
    public static ImageSource file_bar_chart  { get => _file_bar_chart.Value; }
    private static readonly Lazy<ImageSource> _file_bar_chart = new(() =>
        Load("/Resources/lucide/file-bar-chart.svg"));
    public static ImageSource file_bar_chart_2 { get => _file_bar_chart_2.Value; }
    private static readonly Lazy<ImageSource> _file_bar_chart_2 = new(() =>
        Load("/Resources/lucide/file-bar-chart-2.svg"));
    public static ImageSource file_check      { get => _file_check.Value; }
    private static readonly Lazy<ImageSource> _file_check = new(() =>
        Load("/Resources/lucide/file-check.svg"));
    public static ImageSource file_clock      { get => _file_clock.Value; }
    private static readonly Lazy<ImageSource> _file_clock = new(() =>
        Load("/Resources/lucide/file-clock.svg"));
    public static ImageSource file_cog        { get => _file_cog.Value; }
    private static readonly Lazy<ImageSource> _file_cog = new(() =>
        Load("/Resources/lucide/file-cog.svg"));
    public static ImageSource file_down       { get => _file_down.Value; }
    private static readonly Lazy<ImageSource> _file_down = new(() =>
        Load("/Resources/lucide/file-down.svg"));
    public static ImageSource file_signature  { get => _file_signature.Value; }
    private static readonly Lazy<ImageSource> _file_signature = new(() =>
        Load("/Resources/lucide/file-signature.svg"));
    public static ImageSource file_spreadsheet { get => _file_spreadsheet.Value; }
    private static readonly Lazy<ImageSource> _file_spreadsheet = new(() =>
        Load("/Resources/lucide/file-spreadsheet.svg"));
    public static ImageSource file_stack      { get => _file_stack.Value; }
    private static readonly Lazy<ImageSource> _file_stack = new(() =>
        Load("/Resources/lucide/file-stack.svg"));
    public static ImageSource file_text       { get => _file_text.Value; }
    private static readonly Lazy<ImageSource> _file_text = new(() =>
        Load("/Resources/lucide/file-text.svg"));
    public static ImageSource file_type_2     { get => _file_type_2.Value; }
    private static readonly Lazy<ImageSource> _file_type_2 = new(() =>
        Load("/Resources/lucide/file-type-2.svg"));
    public static ImageSource file_up         { get => _file_up.Value; }
    private static readonly Lazy<ImageSource> _file_up = new(() =>
        Load("/Resources/lucide/file-up.svg"));
    public static ImageSource filter          { get => _filter.Value; }
    private static readonly Lazy<ImageSource> _filter = new(() =>
        Load("/Resources/lucide/filter.svg"));
    public static ImageSource flag_off        { get => _flag_off.Value; }
    private static readonly Lazy<ImageSource> _flag_off = new(() =>
        Load("/Resources/lucide/flag-off.svg"));
    public static ImageSource flask_conical   { get => _flask_conical.Value; }
    private static readonly Lazy<ImageSource> _flask_conical = new(() =>
        Load("/Resources/lucide/flask-conical.svg"));
    public static ImageSource folder_cog      { get => _folder_cog.Value; }
    private static readonly Lazy<ImageSource> _folder_cog = new(() =>
        Load("/Resources/lucide/folder-cog.svg"));
    public static ImageSource folder_kanban   { get => _folder_kanban.Value; }
    private static readonly Lazy<ImageSource> _folder_kanban = new(() =>
        Load("/Resources/lucide/folder-kanban.svg"));
    public static ImageSource forklift        { get => _forklift.Value; }
    private static readonly Lazy<ImageSource> _forklift = new(() =>
        Load("/Resources/lucide/forklift.svg"));
    public static ImageSource font_size       { get => _font_size.Value; }
    private static readonly Lazy<ImageSource> _font_size = new(() =>
        Load("/Resources/lucide/font-size.svg"));
    public static ImageSource fuel            { get => _fuel.Value; }
    private static readonly Lazy<ImageSource> _fuel = new(() =>
        Load("/Resources/lucide/fuel.svg"));
    public static ImageSource gantt_chart     { get => _gantt_chart.Value; }
    private static readonly Lazy<ImageSource> _gantt_chart = new(() =>
        Load("/Resources/lucide/gantt-chart.svg"));
    public static ImageSource git_branch      { get => _git_branch.Value; }
    private static readonly Lazy<ImageSource> _git_branch = new(() =>
        Load("/Resources/lucide/git-branch.svg"));
    public static ImageSource globe           { get => _globe.Value; }
    private static readonly Lazy<ImageSource> _globe = new(() =>
        Load("/Resources/lucide/globe.svg"));
    public static ImageSource grid_2x2        { get => _grid_2x2.Value; }
    private static readonly Lazy<ImageSource> _grid_2x2 = new(() =>
        Load("/Resources/lucide/grid-2x2.svg"));
    public static ImageSource group           { get => _group.Value; }
    private static readonly Lazy<ImageSource> _group = new(() =>
        Load("/Resources/lucide/group.svg"));
    public static ImageSource hand            { get => _hand.Value; }
    private static readonly Lazy<ImageSource> _hand = new(() =>
        Load("/Resources/lucide/hand.svg"));
    public static ImageSource hard_hat        { get => _hard_hat.Value; }
    private static readonly Lazy<ImageSource> _hard_hat = new(() =>
        Load("/Resources/lucide/hard-hat.svg"));
    public static ImageSource hash            { get => _hash.Value; }
    private static readonly Lazy<ImageSource> _hash = new(() =>
        Load("/Resources/lucide/hash.svg"));
    public static ImageSource history         { get => _history.Value; }
    private static readonly Lazy<ImageSource> _history = new(() =>
        Load("/Resources/lucide/history.svg"));
    public static ImageSource html            { get => _html.Value; }
    private static readonly Lazy<ImageSource> _html = new(() =>
        Load("/Resources/lucide/html.svg"));
    public static ImageSource image           { get => _image.Value; }
    private static readonly Lazy<ImageSource> _image = new(() =>
        Load("/Resources/lucide/image.svg"));
    public static ImageSource inbox           { get => _inbox.Value; }
    private static readonly Lazy<ImageSource> _inbox = new(() =>
        Load("/Resources/lucide/inbox.svg"));
    /// <summary>
    /// The property name drops the "file-type-" prefix of the file it loads. Get("jpg") would
    /// therefore look for a jpg.svg resource; the matching run-time name is "file-type-jpg".
    /// </summary>
    public static ImageSource jpg             { get => _jpg.Value; }
    private static readonly Lazy<ImageSource> _jpg = new(() =>
        Load("/Resources/lucide/file-type-jpg.svg"));
    public static ImageSource keyboard        { get => _keyboard.Value; }
    private static readonly Lazy<ImageSource> _keyboard = new(() =>
        Load("/Resources/lucide/keyboard.svg"));
    public static ImageSource key_round       { get => _key_round.Value; }
    private static readonly Lazy<ImageSource> _key_round = new(() =>
        Load("/Resources/lucide/key-round.svg"));
    public static ImageSource layers          { get => _layers.Value; }
    private static readonly Lazy<ImageSource> _layers = new(() =>
        Load("/Resources/lucide/layers.svg"));
    public static ImageSource layout_dashboard { get => _layout_dashboard.Value; }
    private static readonly Lazy<ImageSource> _layout_dashboard = new(() =>
        Load("/Resources/lucide/layout-dashboard.svg"));
    public static ImageSource layout_grid     { get => _layout_grid.Value; }
    private static readonly Lazy<ImageSource> _layout_grid = new(() =>
        Load("/Resources/lucide/layout-grid.svg"));
    public static ImageSource layout_template { get => _layout_template.Value; }
    private static readonly Lazy<ImageSource> _layout_template = new(() =>
        Load("/Resources/lucide/layout-template.svg"));
    public static ImageSource library         { get => _library.Value; }
    private static readonly Lazy<ImageSource> _library = new(() =>
        Load("/Resources/lucide/library.svg"));
    public static ImageSource life_buoy       { get => _life_buoy.Value; }
    private static readonly Lazy<ImageSource> _life_buoy = new(() =>
        Load("/Resources/lucide/life-buoy.svg"));
    public static ImageSource link            { get => _link.Value; }
    private static readonly Lazy<ImageSource> _link = new(() =>
        Load("/Resources/lucide/link.svg"));
    public static ImageSource list_tree       { get => _list_tree.Value; }
    private static readonly Lazy<ImageSource> _list_tree = new(() =>
        Load("/Resources/lucide/list-tree.svg"));
    public static ImageSource locate_fixed    { get => _locate_fixed.Value; }
    private static readonly Lazy<ImageSource> _locate_fixed = new(() =>
        Load("/Resources/lucide/locate-fixed.svg"));
    /// <summary>
    /// The trailing underscore is not part of the file name. This reads lock.svg, which Get("lock")
    /// would load as a separate instance.
    /// </summary>
    public static ImageSource lock_           { get => _lock_.Value; }
    private static readonly Lazy<ImageSource> _lock_ = new(() =>
        Load("/Resources/lucide/lock.svg"));
    public static ImageSource lock_open       { get => _lock_open.Value; }
    private static readonly Lazy<ImageSource> _lock_open = new(() =>
        Load("/Resources/lucide/lock-open.svg"));
    public static ImageSource log_out         { get => _log_out.Value; }
    private static readonly Lazy<ImageSource> _log_out = new(() =>
        Load("/Resources/lucide/log-out.svg"));
    public static ImageSource mail_open       { get => _mail_open.Value; }
    private static readonly Lazy<ImageSource> _mail_open = new(() =>
        Load("/Resources/lucide/mail-open.svg"));
    public static ImageSource map             { get => _map.Value; }
    private static readonly Lazy<ImageSource> _map = new(() =>
        Load("/Resources/lucide/map.svg"));
    public static ImageSource map_pin         { get => _map_pin.Value; }
    private static readonly Lazy<ImageSource> _map_pin = new(() =>
        Load("/Resources/lucide/map-pin.svg"));
    public static ImageSource map_pin_check   { get => _map_pin_check.Value; }
    private static readonly Lazy<ImageSource> _map_pin_check = new(() =>
        Load("/Resources/lucide/map-pin-check.svg"));
    public static ImageSource map_pin_house   { get => _map_pin_house.Value; }
    private static readonly Lazy<ImageSource> _map_pin_house = new(() =>
        Load("/Resources/lucide/map-pin-house.svg"));
    public static ImageSource map_pinned      { get => _map_pinned.Value; }
    private static readonly Lazy<ImageSource> _map_pinned = new(() =>
        Load("/Resources/lucide/map-pinned.svg"));
    public static ImageSource maximize_2      { get => _maximize_2.Value; }
    private static readonly Lazy<ImageSource> _maximize_2 = new(() =>
        Load("/Resources/lucide/maximize-2.svg"));
    public static ImageSource message_circle  { get => _message_circle.Value; }
    private static readonly Lazy<ImageSource> _message_circle = new(() =>
        Load("/Resources/lucide/message-circle.svg"));
    public static ImageSource milestone       { get => _milestone.Value; }
    private static readonly Lazy<ImageSource> _milestone = new(() =>
        Load("/Resources/lucide/milestone.svg"));
    public static ImageSource minus           { get => _minus.Value; }
    private static readonly Lazy<ImageSource> _minus = new(() =>
        Load("/Resources/lucide/minus.svg"));
    public static ImageSource move_horizontal { get => _move_horizontal.Value; }
    private static readonly Lazy<ImageSource> _move_horizontal = new(() =>
        Load("/Resources/lucide/move-horizontal.svg"));
    public static ImageSource network         { get => _network.Value; }
    private static readonly Lazy<ImageSource> _network = new(() =>
        Load("/Resources/lucide/network.svg"));
    public static ImageSource notebook_pen    { get => _notebook_pen.Value; }
    private static readonly Lazy<ImageSource> _notebook_pen = new(() =>
        Load("/Resources/lucide/notebook-pen.svg"));
    public static ImageSource object_ungroup  { get => _object_ungroup.Value; }
    private static readonly Lazy<ImageSource> _object_ungroup = new(() =>
        Load("/Resources/lucide/object-ungroup.svg"));
    public static ImageSource package         { get => _package.Value; }
    private static readonly Lazy<ImageSource> _package = new(() =>
        Load("/Resources/lucide/package.svg"));
    public static ImageSource package_open    { get => _package_open.Value; }
    private static readonly Lazy<ImageSource> _package_open = new(() =>
        Load("/Resources/lucide/package-open.svg"));
    public static ImageSource package_plus    { get => _package_plus.Value; }
    private static readonly Lazy<ImageSource> _package_plus = new(() =>
        Load("/Resources/lucide/package-plus.svg"));
    public static ImageSource package_search  { get => _package_search.Value; }
    private static readonly Lazy<ImageSource> _package_search = new(() =>
        Load("/Resources/lucide/package-search.svg"));
    public static ImageSource paint_bucket    { get => _paint_bucket.Value; }
    private static readonly Lazy<ImageSource> _paint_bucket = new(() =>
        Load("/Resources/lucide/paint-bucket.svg"));
    public static ImageSource palette         { get => _palette.Value; }
    private static readonly Lazy<ImageSource> _palette = new(() =>
        Load("/Resources/lucide/palette.svg"));
    public static ImageSource paperclip       { get => _paperclip.Value; }
    private static readonly Lazy<ImageSource> _paperclip = new(() =>
        Load("/Resources/lucide/paperclip.svg"));
    public static ImageSource password        { get => _password.Value; }
    private static readonly Lazy<ImageSource> _password = new(() =>
        Load("/Resources/lucide/password.svg"));
    public static ImageSource pause           { get => _pause.Value; }
    private static readonly Lazy<ImageSource> _pause = new(() =>
        Load("/Resources/lucide/pause.svg"));
    /// <summary>
    /// Like jpg, this loads a "file-type-" file, file-type-pdf.svg, whose run-time Get name is
    /// "file-type-pdf".
    /// </summary>
    public static ImageSource pdf             { get => _pdf.Value; }
    private static readonly Lazy<ImageSource> _pdf = new(() =>
        Load("/Resources/lucide/file-type-pdf.svg"));
    public static ImageSource pencil          { get => _pencil.Value; }
    private static readonly Lazy<ImageSource> _pencil = new(() =>
        Load("/Resources/lucide/pencil.svg"));
    public static ImageSource pencil_ruler    { get => _pencil_ruler.Value; }
    private static readonly Lazy<ImageSource> _pencil_ruler = new(() =>
        Load("/Resources/lucide/pencil-ruler.svg"));
    public static ImageSource plane_takeoff   { get => _plane_takeoff.Value; }
    private static readonly Lazy<ImageSource> _plane_takeoff = new(() =>
        Load("/Resources/lucide/plane-takeoff.svg"));
    public static ImageSource play            { get => _play.Value; }
    private static readonly Lazy<ImageSource> _play = new(() =>
        Load("/Resources/lucide/play.svg"));
    public static ImageSource plus_square     { get => _plus_square.Value; }
    private static readonly Lazy<ImageSource> _plus_square = new(() =>
        Load("/Resources/lucide/plus-square.svg"));
    /// <summary>
    /// Loads file-type-png.svg, so the matching Get name is "file-type-png", not "png".
    /// </summary>
    public static ImageSource png             { get => _png.Value; }
    private static readonly Lazy<ImageSource> _png = new(() =>
        Load("/Resources/lucide/file-type-png.svg"));
    public static ImageSource printer         { get => _printer.Value; }
    private static readonly Lazy<ImageSource> _printer = new(() =>
        Load("/Resources/lucide/printer.svg"));
    public static ImageSource receipt         { get => _receipt.Value; }
    private static readonly Lazy<ImageSource> _receipt = new(() =>
        Load("/Resources/lucide/receipt.svg"));
    public static ImageSource receipt_text    { get => _receipt_text.Value; }
    private static readonly Lazy<ImageSource> _receipt_text = new(() =>
        Load("/Resources/lucide/receipt-text.svg"));
    public static ImageSource redo            { get => _redo.Value; }
    private static readonly Lazy<ImageSource> _redo = new(() =>
        Load("/Resources/lucide/redo.svg"));
    public static ImageSource refresh_cw      { get => _refresh_cw.Value; }
    private static readonly Lazy<ImageSource> _refresh_cw = new(() =>
        Load("/Resources/lucide/refresh-cw.svg"));
    public static ImageSource replace         { get => _replace.Value; }
    private static readonly Lazy<ImageSource> _replace = new(() =>
        Load("/Resources/lucide/replace.svg"));
    public static ImageSource rotate_ccw      { get => _rotate_ccw.Value; }
    private static readonly Lazy<ImageSource> _rotate_ccw = new(() =>
        Load("/Resources/lucide/rotate-ccw.svg"));
    public static ImageSource ruler           { get => _ruler.Value; }
    private static readonly Lazy<ImageSource> _ruler = new(() =>
        Load("/Resources/lucide/ruler.svg"));
    public static ImageSource save            { get => _save.Value; }
    private static readonly Lazy<ImageSource> _save = new(() =>
        Load("/Resources/lucide/save.svg"));
    public static ImageSource scan            { get => _scan.Value; }
    private static readonly Lazy<ImageSource> _scan = new(() =>
        Load("/Resources/lucide/scan.svg"));
    public static ImageSource scan_barcode    { get => _scan_barcode.Value; }
    private static readonly Lazy<ImageSource> _scan_barcode = new(() =>
        Load("/Resources/lucide/scan-barcode.svg"));
    public static ImageSource scan_text       { get => _scan_text.Value; }
    private static readonly Lazy<ImageSource> _scan_text = new(() =>
        Load("/Resources/lucide/scan-text.svg"));
    /// <summary>
    /// schedule_disabled, schedule_enabled and schedule_overdue each load their own file through
    /// their own Lazy, so reading one does not load the others.
    /// </summary>
    public static ImageSource schedule_disabled { get => _schedule_disabled.Value; }
    private static readonly Lazy<ImageSource> _schedule_disabled = new(() =>
        Load("/Resources/lucide/schedule-disabled.svg"));
    public static ImageSource schedule_enabled { get => _schedule_enabled.Value; }
    private static readonly Lazy<ImageSource> _schedule_enabled = new(() =>
        Load("/Resources/lucide/schedule-enabled.svg"));
    public static ImageSource schedule_overdue { get => _schedule_overdue.Value; }
    private static readonly Lazy<ImageSource> _schedule_overdue = new(() =>
        Load("/Resources/lucide/schedule-overdue.svg"));
    public static ImageSource scissors        { get => _scissors.Value; }
    private static readonly Lazy<ImageSource> _scissors = new(() =>
        Load("/Resources/lucide/scissors.svg"));
    public static ImageSource screw           { get => _screw.Value; }
    private static readonly Lazy<ImageSource> _screw = new(() =>
        Load("/Resources/lucide/screw.svg"));
    public static ImageSource script          { get => _script.Value; }
    private static readonly Lazy<ImageSource> _script = new(() =>
        Load("/Resources/lucide/script.svg"));
    public static ImageSource scroll_text     { get => _scroll_text.Value; }
    private static readonly Lazy<ImageSource> _scroll_text = new(() =>
        Load("/Resources/lucide/scroll-text.svg"));
    public static ImageSource settings        { get => _settings.Value; }
    private static readonly Lazy<ImageSource> _settings = new(() =>
        Load("/Resources/lucide/settings.svg"));
    public static ImageSource settings_2      { get => _settings_2.Value; }
    private static readonly Lazy<ImageSource> _settings_2 = new(() =>
        Load("/Resources/lucide/settings-2.svg"));
    public static ImageSource shield          { get => _shield.Value; }
    private static readonly Lazy<ImageSource> _shield = new(() =>
        Load("/Resources/lucide/shield.svg"));
    public static ImageSource shield_check    { get => _shield_check.Value; }
    private static readonly Lazy<ImageSource> _shield_check = new(() =>
        Load("/Resources/lucide/shield-check.svg"));
    public static ImageSource shopping_bag    { get => _shopping_bag.Value; }
    private static readonly Lazy<ImageSource> _shopping_bag = new(() =>
        Load("/Resources/lucide/shopping-bag.svg"));
    public static ImageSource shopping_cart   { get => _shopping_cart.Value; }
    private static readonly Lazy<ImageSource> _shopping_cart = new(() =>
        Load("/Resources/lucide/shopping-cart.svg"));
    public static ImageSource sliders_horizontal { get => _sliders_horizontal.Value; }
    private static readonly Lazy<ImageSource> _sliders_horizontal = new(() =>
        Load("/Resources/lucide/sliders-horizontal.svg"));
    public static ImageSource smartphone      { get => _smartphone.Value; }
    private static readonly Lazy<ImageSource> _smartphone = new(() =>
        Load("/Resources/lucide/smartphone.svg"));
    public static ImageSource split           { get => _split.Value; }
    private static readonly Lazy<ImageSource> _split = new(() =>
        Load("/Resources/lucide/split.svg"));
    public static ImageSource square          { get => _square.Value; }
    private static readonly Lazy<ImageSource> _square = new(() =>
        Load("/Resources/lucide/square.svg"));
    public static ImageSource square_pen      { get => _square_pen.Value; }
    private static readonly Lazy<ImageSource> _square_pen = new(() =>
        Load("/Resources/lucide/square-pen.svg"));
    public static ImageSource star            { get => _star.Value; }
    private static readonly Lazy<ImageSource> _star = new(() =>
        Load("/Resources/lucide/star.svg"));
    public static ImageSource sticker         { get => _sticker.Value; }
    private static readonly Lazy<ImageSource> _sticker = new(() =>
        Load("/Resources/lucide/sticker.svg"));
    public static ImageSource store           { get => _store.Value; }
    private static readonly Lazy<ImageSource> _store = new(() =>
        Load("/Resources/lucide/store.svg"));
    public static ImageSource tag             { get => _tag.Value; }
    private static readonly Lazy<ImageSource> _tag = new(() =>
        Load("/Resources/lucide/tag.svg"));
    public static ImageSource tags            { get => _tags.Value; }
    private static readonly Lazy<ImageSource> _tags = new(() =>
        Load("/Resources/lucide/tags.svg"));
    public static ImageSource terminal        { get => _terminal.Value; }
    private static readonly Lazy<ImageSource> _terminal = new(() =>
        Load("/Resources/lucide/terminal.svg"));
    public static ImageSource text_cursor_input { get => _text_cursor_input.Value; }
    private static readonly Lazy<ImageSource> _text_cursor_input = new(() =>
        Load("/Resources/lucide/text-cursor-input.svg"));
    public static ImageSource ticket          { get => _ticket.Value; }
    private static readonly Lazy<ImageSource> _ticket = new(() =>
        Load("/Resources/lucide/ticket.svg"));
    public static ImageSource timer_off       { get => _timer_off.Value; }
    private static readonly Lazy<ImageSource> _timer_off = new(() =>
        Load("/Resources/lucide/timer-off.svg"));
    public static ImageSource trash_2         { get => _trash_2.Value; }
    private static readonly Lazy<ImageSource> _trash_2 = new(() =>
        Load("/Resources/lucide/trash-2.svg"));
    public static ImageSource trending_up     { get => _trending_up.Value; }
    private static readonly Lazy<ImageSource> _trending_up = new(() =>
        Load("/Resources/lucide/trending-up.svg"));
    public static ImageSource triangle_alert  { get => _triangle_alert.Value; }
    private static readonly Lazy<ImageSource> _triangle_alert = new(() =>
        Load("/Resources/lucide/triangle-alert.svg"));
    public static ImageSource truck           { get => _truck.Value; }
    private static readonly Lazy<ImageSource> _truck = new(() =>
        Load("/Resources/lucide/truck.svg"));
    public static ImageSource type            { get => _type.Value; }
    private static readonly Lazy<ImageSource> _type = new(() =>
        Load("/Resources/lucide/type.svg"));
    public static ImageSource undo            { get => _undo.Value; }
    private static readonly Lazy<ImageSource> _undo = new(() =>
        Load("/Resources/lucide/undo.svg"));
    public static ImageSource unplug          { get => _unplug.Value; }
    private static readonly Lazy<ImageSource> _unplug = new(() =>
        Load("/Resources/lucide/unplug.svg"));
    public static ImageSource upload          { get => _upload.Value; }
    private static readonly Lazy<ImageSource> _upload = new(() =>
        Load("/Resources/lucide/upload.svg"));
    public static ImageSource upload_cloud    { get => _upload_cloud.Value; }
    private static readonly Lazy<ImageSource> _upload_cloud = new(() =>
        Load("/Resources/lucide/upload-cloud.svg"));
    /// <summary>
    /// Reading user and calling Get("user") each load user.svg on their own, leaving two
    /// equal-looking frozen images held for the life of the process.
    /// </summary>
    public static ImageSource user            { get => _user.Value; }
    private static readonly Lazy<ImageSource> _user = new(() =>
        Load("/Resources/lucide/user.svg"));
    public static ImageSource user_cog        { get => _user_cog.Value; }
    private static readonly Lazy<ImageSource> _user_cog = new(() =>
        Load("/Resources/lucide/user-cog.svg"));
    public static ImageSource user_round_search { get => _user_round_search.Value; }
    private static readonly Lazy<ImageSource> _user_round_search = new(() =>
        Load("/Resources/lucide/user-round-search.svg"));
    public static ImageSource users           { get => _users.Value; }
    private static readonly Lazy<ImageSource> _users = new(() =>
        Load("/Resources/lucide/users.svg"));
    public static ImageSource users_round     { get => _users_round.Value; }
    private static readonly Lazy<ImageSource> _users_round = new(() =>
        Load("/Resources/lucide/users-round.svg"));
    public static ImageSource video           { get => _video.Value; }
    private static readonly Lazy<ImageSource> _video = new(() =>
        Load("/Resources/lucide/video.svg"));
    public static ImageSource warehouse       { get => _warehouse.Value; }
    private static readonly Lazy<ImageSource> _warehouse = new(() =>
        Load("/Resources/lucide/warehouse.svg"));
    public static ImageSource wrench          { get => _wrench.Value; }
    private static readonly Lazy<ImageSource> _wrench = new(() =>
        Load("/Resources/lucide/wrench.svg"));
    /// <summary>
    /// Loads file-type-xls.svg, so the matching run-time name for Get is "file-type-xls".
    /// </summary>
    public static ImageSource xls             { get => _xls.Value; }
    private static readonly Lazy<ImageSource> _xls = new(() =>
        Load("/Resources/lucide/file-type-xls.svg"));
    public static ImageSource zap             { get => _zap.Value; }
    private static readonly Lazy<ImageSource> _zap = new(() =>
        Load("/Resources/lucide/zap.svg"));
    public static ImageSource zoom_in         { get => _zoom_in.Value; }
    private static readonly Lazy<ImageSource> _zoom_in = new(() =>
        Load("/Resources/lucide/zoom-in.svg"));
    /// <summary>
    /// No named property can be tinted or padded. For a recoloured or padded version of this icon,
    /// call Get("zoom-out", colour, margin) or Get("zoom-out", margin), which build and cache their
    /// own copies.
    /// </summary>
    public static ImageSource zoom_out        { get => _zoom_out.Value; }
    private static readonly Lazy<ImageSource> _zoom_out = new(() =>
        Load("/Resources/lucide/zoom-out.svg"));
}
