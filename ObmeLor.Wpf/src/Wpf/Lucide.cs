/*
 * Turns SVG files bundled as WPF resources into frozen DrawingImage objects, so they can be bound
 * wherever an ImageSource is expected. Each named property reads a Lazy field, and that field's
 * factory calls Load with a fixed hyphenated file name the first time the property is read. Get
 * reaches the same Load by a string name and keeps its results in a ConcurrentDictionary. The two
 * caches never share entries. Load builds a pack URI, opens the resource stream, lets SharpVectors
 * read the SVG into a Drawing, wraps the Drawing in a DrawingImage and freezes it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace ObmeLor.WPF
{
    /// <summary>
    /// Centralised icon provider. Each property loads an SVG from
    /// <c>Resources/lucide/</c> inside the ObmeLor.Wpf assembly and
    /// returns a frozen <see cref="DrawingImage"/> suitable for any
    /// <see cref="ImageSource"/> binding.
    /// </summary>
    public static class Lucide
    {
        /// <summary>
        /// One shared settings instance serves every load.
        /// </summary>
        private static readonly WpfDrawingSettings _settings = new WpfDrawingSettings
        {
            IncludeRuntime = true,
            TextAsGeometry = false,
        };

        /// <summary>
        /// Icons loaded through <see cref="Get"/>, keyed by icon name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ImageSource> _cache =
            new ConcurrentDictionary<string, ImageSource>();

        /// <summary>
        /// Resolves a Lucide icon by name at runtime, for callers that
        /// carry an icon as a string rather than a <see cref="Lucide"/>
        /// property reference. The icon is built and cached on first access.
        /// </summary>
        public static ImageSource Get(string name)
        {
            // The name is the file name without ".svg", in hyphenated form, so Get("trash-2")
            // loads Resources/lucide/trash-2.svg, while Get("trash_2") looks for trash_2.svg
            // instead. A null name makes ConcurrentDictionary throw ArgumentNullException before
            // Load runs. If two threads ask for a new name at once, Load may run for both, but
            // only one result is stored and returned to both. If Load throws, nothing is stored,
            // so a later call tries again. The result is a different object from the matching
            // property's value.
            return _cache.GetOrAdd(name, n => Load(n));
        }

        /// <summary>
        /// Builds a frozen <see cref="DrawingImage"/> from the bundled
        /// SVG. Throws if the asset is missing.
        /// </summary>
        private static ImageSource Load(string filename)
        {
            // The file name goes into the path as given. For example, "trash-2" resolves to
            // Resources/lucide/trash-2.svg inside the ObmeLor.Wpf assembly.
            var uri = new Uri($"pack://application:,,,/ObmeLor.Wpf;component/Resources/lucide/{filename}.svg", UriKind.Absolute);
            // Declared outside the try so the stream can be used after it. The compiler accepts
            // the later read because every path through the catch ends in a throw. Only the
            // resource lookup is guarded. An error thrown while building the URI above reaches the
            // caller unchanged.
            System.Windows.Resources.StreamResourceInfo info;
            // Two cases end in the same InvalidOperationException: GetResourceStream returning
            // null, or GetResourceStream throwing, for example when the assembly has no resource
            // at that path.
            try
            {
                // The null case is turned into an exception here. That exception is then caught by
                // the catch below and replaced by one with the same message.
                info = Application.GetResourceStream(uri)
                       ?? throw new InvalidOperationException($"Lucide icon not found: {filename}.svg");
            }
            catch (Exception)
            {
                // Every exception type is caught, and the original exception is not passed on as
                // an inner exception. Callers therefore get only this message, whatever the
                // underlying cause was.
                throw new InvalidOperationException($"Lucide icon not found: {filename}.svg");
            }

            // The using block closes the resource stream both after a successful read and when the
            // reader or the Freeze call throws.
            using (var stream = info.Stream)
            {
                // A new reader is built for each load. Only the settings object is shared across
                // calls.
                var reader = new FileSvgReader(_settings, false);
                // The whole SVG is parsed into a Drawing here, while the stream is still open.
                var drawing = reader.Read(stream);
                // DrawingImage wraps the Drawing so it can be used as an ImageSource, for example
                // as an Image.Source.
                var image = new DrawingImage(drawing);
                // Freezing makes the image read-only. A frozen Freezable can be used from threads
                // other than the one that created it. This matters because Load can run on
                // whichever thread first asks for an icon, and one instance is then shared by
                // every binding. After this point, any attempt to change the image throws.
                image.Freeze();
                // The return happens inside the using block, so the stream is disposed after the
                // image has been frozen.
                return image;
            }
        }

        /// <summary>
        /// Each property is named after its icon, with hyphens replaced by underscores. The first
        /// read runs Load for that icon, and every later read returns the same frozen instance. A
        /// property's icon is never added to the Get cache.
        /// </summary>
        public static ImageSource arrow_left => _arrow_left.Value;
        public static ImageSource ban => _ban.Value;
        public static ImageSource bell => _bell.Value;
        public static ImageSource bold => _bold.Value;
        public static ImageSource circle_alert => _circle_alert.Value;
        public static ImageSource circle_x => _circle_x.Value;
        public static ImageSource check => _check.Value;
        public static ImageSource check_circle => _check_circle.Value;
        public static ImageSource chevron_first => _chevron_first.Value;
        public static ImageSource chevron_last => _chevron_last.Value;
        public static ImageSource chevron_down => _chevron_down.Value;
        public static ImageSource chevron_left => _chevron_left.Value;
        public static ImageSource chevron_right => _chevron_right.Value;
        public static ImageSource chevron_up => _chevron_up.Value;
        /// <summary>
        /// This property loads "chevrons-up-down", with a plural "chevrons" that its own name
        /// lacks.
        /// </summary>
        public static ImageSource chevron_up_down => _chevron_up_down.Value;
        public static ImageSource circle_help => _circle_help.Value;
        public static ImageSource circle => _circle.Value;
        public static ImageSource clipboard_paste => _clipboard_paste.Value;
        public static ImageSource cog => _cog.Value;
        public static ImageSource copy_plus => _copy_plus.Value;
        public static ImageSource copy => _copy.Value;
        public static ImageSource download => _download.Value;
        public static ImageSource eye => _eye.Value;
        public static ImageSource file_down => _file_down.Value;
        /// <summary>
        /// This property loads "file-type-2", not "file-type".
        /// </summary>
        public static ImageSource file_type => _file_type.Value;
        public static ImageSource filter => _filter.Value;
        public static ImageSource filter_active => _filter_active.Value;
        public static ImageSource filter_set => _filter_set.Value;
        public static ImageSource folder_open => _folder_open.Value;
        public static ImageSource font_size => _font_size.Value;
        /// <summary>
        /// This property loads "grid-2x2".
        /// </summary>
        public static ImageSource grid => _grid.Value;
        public static ImageSource grip => _grip.Value;
        public static ImageSource hand => _hand.Value;
        public static ImageSource html => _html.Value;
        public static ImageSource image => _image.Value;
        public static ImageSource italic => _italic.Value;
        public static ImageSource key_round => _key_round.Value;
        public static ImageSource link => _link.Value;
        public static ImageSource list_bullets => _list_bullets.Value;
        public static ImageSource list_ordered => _list_ordered.Value;
        public static ImageSource list_tree => _list_tree.Value;
        public static ImageSource mail => _mail.Value;
        public static ImageSource map => _map.Value;
        public static ImageSource maximize_2 => _maximize_2.Value;
        public static ImageSource menu => _menu.Value;
        public static ImageSource merge => _merge.Value;
        public static ImageSource minus => _minus.Value;
        public static ImageSource move => _move.Value;
        public static ImageSource move_horizontal => _move_horizontal.Value;
        public static ImageSource palette => _palette.Value;
        public static ImageSource pause => _pause.Value;
        public static ImageSource pen_tool => _pen_tool.Value;
        public static ImageSource pencil_ruler => _pencil_ruler.Value;
        public static ImageSource pencil => _pencil.Value;
        public static ImageSource play => _play.Value;
        public static ImageSource plus => _plus.Value;
        /// <summary>
        /// This property loads "file-type-png", so Get("png") would look for a different file,
        /// png.svg.
        /// </summary>
        public static ImageSource png => _png.Value;
        public static ImageSource printer => _printer.Value;
        public static ImageSource refresh_cw => _refresh_cw.Value;
        public static ImageSource redo => _redo.Value;
        public static ImageSource ruler => _ruler.Value;
        public static ImageSource save => _save.Value;
        public static ImageSource scissors => _scissors.Value;
        public static ImageSource signature => _signature.Value;
        public static ImageSource star => _star.Value;
        public static ImageSource square_pen => _square_pen.Value;
        public static ImageSource square => _square.Value;
        public static ImageSource target => _target.Value;
        public static ImageSource text_align_center => _text_align_center.Value;
        public static ImageSource text_align_justify => _text_align_justify.Value;
        public static ImageSource text_align_left => _text_align_left.Value;
        public static ImageSource text_align_right => _text_align_right.Value;
        public static ImageSource text_cursor_input => _text_cursor_input.Value;
        public static ImageSource trash_2 => _trash_2.Value;
        public static ImageSource triangle_alert => _triangle_alert.Value;
        public static ImageSource type => _type.Value;
        public static ImageSource underline => _underline.Value;
        public static ImageSource undo => _undo.Value;
        public static ImageSource upload => _upload.Value;
        public static ImageSource upload_cloud => _upload_cloud.Value;
        public static ImageSource wrench => _wrench.Value;
        public static ImageSource zoom_in => _zoom_in.Value;
        public static ImageSource zoom_out => _zoom_out.Value;

        /// <summary>
        /// Each Lazy uses the default thread-safety mode. Only one thread runs the factory, and any
        /// others wait for its result. In this mode a Lazy also stores an exception thrown by its
        /// factory. If Load throws for a missing SVG, every later read of that property rethrows
        /// the same exception, whereas Get tries again. The factories run only on first access,
        /// after all static fields, including the shared settings, have been initialised.
        /// </summary>
        private static readonly Lazy<ImageSource> _arrow_left = new Lazy<ImageSource>(() => Load("arrow-left"));
        private static readonly Lazy<ImageSource> _ban = new Lazy<ImageSource>(() => Load("ban"));
        private static readonly Lazy<ImageSource> _bell = new Lazy<ImageSource>(() => Load("bell"));
        private static readonly Lazy<ImageSource> _bold = new Lazy<ImageSource>(() => Load("bold"));
        private static readonly Lazy<ImageSource> _circle_alert = new Lazy<ImageSource>(() => Load("circle-alert"));
        private static readonly Lazy<ImageSource> _circle_x = new Lazy<ImageSource>(() => Load("circle-x"));
        private static readonly Lazy<ImageSource> _check = new Lazy<ImageSource>(() => Load("check"));
        private static readonly Lazy<ImageSource> _check_circle = new Lazy<ImageSource>(() => Load("check-circle"));
        private static readonly Lazy<ImageSource> _chevron_first = new Lazy<ImageSource>(() => Load("chevron-first"));
        private static readonly Lazy<ImageSource> _chevron_last = new Lazy<ImageSource>(() => Load("chevron-last"));
        private static readonly Lazy<ImageSource> _chevron_down = new Lazy<ImageSource>(() => Load("chevron-down"));
        private static readonly Lazy<ImageSource> _chevron_left = new Lazy<ImageSource>(() => Load("chevron-left"));
        private static readonly Lazy<ImageSource> _chevron_right = new Lazy<ImageSource>(() => Load("chevron-right"));
        private static readonly Lazy<ImageSource> _chevron_up = new Lazy<ImageSource>(() => Load("chevron-up"));
        /// <summary>
        /// The file name differs from the field name here: "chevrons-up-down".
        /// </summary>
        private static readonly Lazy<ImageSource> _chevron_up_down = new Lazy<ImageSource>(() => Load("chevrons-up-down"));
        private static readonly Lazy<ImageSource> _circle_help = new Lazy<ImageSource>(() => Load("circle-help"));
        private static readonly Lazy<ImageSource> _circle = new Lazy<ImageSource>(() => Load("circle"));
        private static readonly Lazy<ImageSource> _clipboard_paste = new Lazy<ImageSource>(() => Load("clipboard-paste"));
        private static readonly Lazy<ImageSource> _cog = new Lazy<ImageSource>(() => Load("cog"));
        private static readonly Lazy<ImageSource> _copy_plus = new Lazy<ImageSource>(() => Load("copy-plus"));
        private static readonly Lazy<ImageSource> _copy = new Lazy<ImageSource>(() => Load("copy"));
        private static readonly Lazy<ImageSource> _download = new Lazy<ImageSource>(() => Load("download"));
        private static readonly Lazy<ImageSource> _eye = new Lazy<ImageSource>(() => Load("eye"));
        private static readonly Lazy<ImageSource> _file_down = new Lazy<ImageSource>(() => Load("file-down"));
        /// <summary>
        /// Field _file_type loads "file-type-2".
        /// </summary>
        private static readonly Lazy<ImageSource> _file_type = new Lazy<ImageSource>(() => Load("file-type-2"));
        private static readonly Lazy<ImageSource> _filter = new Lazy<ImageSource>(() => Load("filter"));
        private static readonly Lazy<ImageSource> _filter_active = new Lazy<ImageSource>(() => Load("filter-active"));
        private static readonly Lazy<ImageSource> _filter_set = new Lazy<ImageSource>(() => Load("filter-set"));
        private static readonly Lazy<ImageSource> _folder_open = new Lazy<ImageSource>(() => Load("folder-open"));
        private static readonly Lazy<ImageSource> _font_size = new Lazy<ImageSource>(() => Load("font-size"));
        /// <summary>
        /// Field _grid loads "grid-2x2".
        /// </summary>
        private static readonly Lazy<ImageSource> _grid = new Lazy<ImageSource>(() => Load("grid-2x2"));
        private static readonly Lazy<ImageSource> _grip = new Lazy<ImageSource>(() => Load("grip"));
        private static readonly Lazy<ImageSource> _hand = new Lazy<ImageSource>(() => Load("hand"));
        private static readonly Lazy<ImageSource> _html = new Lazy<ImageSource>(() => Load("html"));
        private static readonly Lazy<ImageSource> _image = new Lazy<ImageSource>(() => Load("image"));
        private static readonly Lazy<ImageSource> _italic = new Lazy<ImageSource>(() => Load("italic"));
        private static readonly Lazy<ImageSource> _key_round = new Lazy<ImageSource>(() => Load("key-round"));
        private static readonly Lazy<ImageSource> _link = new Lazy<ImageSource>(() => Load("link"));
        private static readonly Lazy<ImageSource> _list_bullets = new Lazy<ImageSource>(() => Load("list-bullets"));
        private static readonly Lazy<ImageSource> _list_ordered = new Lazy<ImageSource>(() => Load("list-ordered"));
        private static readonly Lazy<ImageSource> _list_tree = new Lazy<ImageSource>(() => Load("list-tree"));
        private static readonly Lazy<ImageSource> _mail = new Lazy<ImageSource>(() => Load("mail"));
        private static readonly Lazy<ImageSource> _map = new Lazy<ImageSource>(() => Load("map"));
        private static readonly Lazy<ImageSource> _maximize_2 = new Lazy<ImageSource>(() => Load("maximize-2"));
        private static readonly Lazy<ImageSource> _menu = new Lazy<ImageSource>(() => Load("menu"));
        private static readonly Lazy<ImageSource> _merge = new Lazy<ImageSource>(() => Load("merge"));
        private static readonly Lazy<ImageSource> _minus = new Lazy<ImageSource>(() => Load("minus"));
        private static readonly Lazy<ImageSource> _move = new Lazy<ImageSource>(() => Load("move"));
        private static readonly Lazy<ImageSource> _move_horizontal = new Lazy<ImageSource>(() => Load("move-horizontal"));
        private static readonly Lazy<ImageSource> _palette = new Lazy<ImageSource>(() => Load("palette"));
        private static readonly Lazy<ImageSource> _pause = new Lazy<ImageSource>(() => Load("pause"));
        private static readonly Lazy<ImageSource> _pen_tool = new Lazy<ImageSource>(() => Load("pen-tool"));
        private static readonly Lazy<ImageSource> _pencil_ruler = new Lazy<ImageSource>(() => Load("pencil-ruler"));
        private static readonly Lazy<ImageSource> _pencil = new Lazy<ImageSource>(() => Load("pencil"));
        private static readonly Lazy<ImageSource> _play = new Lazy<ImageSource>(() => Load("play"));
        private static readonly Lazy<ImageSource> _plus = new Lazy<ImageSource>(() => Load("plus"));
        /// <summary>
        /// Field _png loads "file-type-png".
        /// </summary>
        private static readonly Lazy<ImageSource> _png = new Lazy<ImageSource>(() => Load("file-type-png"));
        private static readonly Lazy<ImageSource> _printer = new Lazy<ImageSource>(() => Load("printer"));
        private static readonly Lazy<ImageSource> _refresh_cw = new Lazy<ImageSource>(() => Load("refresh-cw"));
        private static readonly Lazy<ImageSource> _redo = new Lazy<ImageSource>(() => Load("redo"));
        private static readonly Lazy<ImageSource> _ruler = new Lazy<ImageSource>(() => Load("ruler"));
        private static readonly Lazy<ImageSource> _save = new Lazy<ImageSource>(() => Load("save"));
        private static readonly Lazy<ImageSource> _scissors = new Lazy<ImageSource>(() => Load("scissors"));
        private static readonly Lazy<ImageSource> _signature = new Lazy<ImageSource>(() => Load("signature"));
        private static readonly Lazy<ImageSource> _star = new Lazy<ImageSource>(() => Load("star"));
        private static readonly Lazy<ImageSource> _square_pen = new Lazy<ImageSource>(() => Load("square-pen"));
        private static readonly Lazy<ImageSource> _square = new Lazy<ImageSource>(() => Load("square"));
        private static readonly Lazy<ImageSource> _target = new Lazy<ImageSource>(() => Load("target"));
        private static readonly Lazy<ImageSource> _text_align_center = new Lazy<ImageSource>(() => Load("text-align-center"));
        private static readonly Lazy<ImageSource> _text_align_justify = new Lazy<ImageSource>(() => Load("text-align-justify"));
        private static readonly Lazy<ImageSource> _text_align_left = new Lazy<ImageSource>(() => Load("text-align-left"));
        private static readonly Lazy<ImageSource> _text_align_right = new Lazy<ImageSource>(() => Load("text-align-right"));
        private static readonly Lazy<ImageSource> _text_cursor_input = new Lazy<ImageSource>(() => Load("text-cursor-input"));
        private static readonly Lazy<ImageSource> _trash_2 = new Lazy<ImageSource>(() => Load("trash-2"));
        private static readonly Lazy<ImageSource> _triangle_alert = new Lazy<ImageSource>(() => Load("triangle-alert"));
        private static readonly Lazy<ImageSource> _type = new Lazy<ImageSource>(() => Load("type"));
        private static readonly Lazy<ImageSource> _underline = new Lazy<ImageSource>(() => Load("underline"));
        private static readonly Lazy<ImageSource> _undo = new Lazy<ImageSource>(() => Load("undo"));
        private static readonly Lazy<ImageSource> _upload = new Lazy<ImageSource>(() => Load("upload"));
        private static readonly Lazy<ImageSource> _upload_cloud = new Lazy<ImageSource>(() => Load("upload-cloud"));
        private static readonly Lazy<ImageSource> _wrench = new Lazy<ImageSource>(() => Load("wrench"));
        private static readonly Lazy<ImageSource> _zoom_in = new Lazy<ImageSource>(() => Load("zoom-in"));
        /// <summary>
        /// Each of these fields pairs with exactly one property above by name. Adding an icon takes
        /// both a new field with its file name and a property that reads the field's Value.
        /// </summary>
        private static readonly Lazy<ImageSource> _zoom_out = new Lazy<ImageSource>(() => Load("zoom-out"));
    }
}
