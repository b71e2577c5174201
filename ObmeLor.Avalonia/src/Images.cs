using Avalonia;
using Avalonia.Svg.Skia;
using Svg.Model;
using System.Reflection;

namespace ObmeLor.Avalonia;

/// <summary>
/// All members are static, so no instance or setup call is needed before reading an icon.
/// </summary>
public static class Images
{
    /// <summary>
    /// The image path is appended straight after the assembly name, so it must start with "/", as
    /// in "/Images/move.svg".
    /// </summary>
    public static SvgImage? LoadSVG(string? image, Assembly? assembly = null)
    {
        // A null, empty or whitespace path skips loading entirely, so such callers get null rather
        // than an image with no source.
        SvgImage? result = null;
        // Whitespace-only paths count as blank, so "  " returns null just like null does.
        if (!string.IsNullOrWhiteSpace(image))
        {
            // Missing resources do not throw; a missing file produces an image with no usable
            // source.
            SvgSource.EnableThrowOnMissingResource = false;
            SvgSource? source = assembly != null
                ? SvgSource.Load($"avares://{assembly.GetName().Name}{image}", null, null)
                : SvgSource.Load($"avares://{Assembly.GetCallingAssembly().GetName().Name}{image}", null, null);

            // An SvgImage is still created when the resource was missing, so a non-null result
            // does not prove the file exists.
            result = new SvgImage()
            {
                Source = source
            };
        }

        // Null here means only that the path was blank, never that loading failed.
        return result;
    }

    /// <summary>
    /// Each read loads a new image from the calling assembly's resources.
    /// </summary>
    public static SvgImage? move => LoadSVG("/Images/move.svg");
    /// <summary>
    /// Like move, this passes no assembly, so the URI uses whatever Assembly.GetCallingAssembly
    /// reports inside LoadSVG.
    /// </summary>
    public static SvgImage? search => LoadSVG("/Images/search.svg");
    /// <summary>
    /// Passing typeof(Images).Assembly fixes the URI to the assembly defining this class, whichever
    /// assembly reads the property.
    /// </summary>
    public static SvgImage? arrowWhiteDown => LoadSVG("/Images/arrowWhiteDown.svg", typeof(Images).Assembly);
    public static SvgImage? arrowWhiteRight => LoadSVG("/Images/arrowWhiteRight.svg", typeof(Images).Assembly);
    public static SvgImage? badge => LoadSVG("/Images/badge.svg", typeof(Images).Assembly);
    public static SvgImage? barcode => LoadSVG("/Images/barcode.svg", typeof(Images).Assembly);
    public static SvgImage? books => LoadSVG("/Images/books.svg", typeof(Images).Assembly);
    public static SvgImage? camcorder => LoadSVG("/Images/camcorder.svg", typeof(Images).Assembly);
    public static SvgImage? camera => LoadSVG("/Images/camera.svg", typeof(Images).Assembly);
    /// <summary>
    /// Path strings must match the resource file names exactly, underscores and case included.
    /// Renaming a file means changing its string here.
    /// </summary>
    public static SvgImage? circle_gray => LoadSVG("/Images/circle_gray.svg", typeof(Images).Assembly);
    public static SvgImage? circle_green => LoadSVG("/Images/circle_green.svg", typeof(Images).Assembly);
    public static SvgImage? circle_red => LoadSVG("/Images/circle_red.svg", typeof(Images).Assembly);
    public static SvgImage? clock => LoadSVG("/Images/clock.svg", typeof(Images).Assembly);
    public static SvgImage? construction => LoadSVG("/Images/construction.svg", typeof(Images).Assembly);
    public static SvgImage? cross => LoadSVG("/Images/cross.svg", typeof(Images).Assembly);
    public static SvgImage? delivery => LoadSVG("/Images/delivery.svg", typeof(Images).Assembly);
    public static SvgImage? digitalform => LoadSVG("/Images/digitalform.svg", typeof(Images).Assembly);
    public static SvgImage? drawing => LoadSVG("/Images/drawing.svg", typeof(Images).Assembly);
    public static SvgImage? drill => LoadSVG("/Images/drill.svg", typeof(Images).Assembly);
    public static SvgImage? edit => LoadSVG("/Images/edit.svg", typeof(Images).Assembly);
    public static SvgImage? factory => LoadSVG("/Images/factory.svg", typeof(Images).Assembly);
    public static SvgImage? holiday => LoadSVG("/Images/holiday.svg", typeof(Images).Assembly);
    public static SvgImage? key => LoadSVG("/Images/key.svg", typeof(Images).Assembly);
    public static SvgImage? lines => LoadSVG("/Images/lines.svg", typeof(Images).Assembly);
    public static SvgImage? mainmenu => LoadSVG("/Images/mainmenu.svg", typeof(Images).Assembly);
    public static SvgImage? map => LoadSVG("/Images/map.svg", typeof(Images).Assembly);
    public static SvgImage? measure => LoadSVG("/Images/measure.svg", typeof(Images).Assembly);
    public static SvgImage? meeting => LoadSVG("/Images/meeting.svg", typeof(Images).Assembly);
    public static SvgImage? menu => LoadSVG("/Images/menu.svg", typeof(Images).Assembly);
    public static SvgImage? notification => LoadSVG("/Images/notification.svg", typeof(Images).Assembly);
    public static SvgImage? paperclip => LoadSVG("/Images/paperclip.svg", typeof(Images).Assembly);
    public static SvgImage? person => LoadSVG("/Images/person.svg", typeof(Images).Assembly);
    public static SvgImage? phone => LoadSVG("/Images/phone.svg", typeof(Images).Assembly);
    public static SvgImage? photolibrary => LoadSVG("/Images/photolibrary.svg", typeof(Images).Assembly);
    public static SvgImage? planner => LoadSVG("/Images/planner.svg", typeof(Images).Assembly);
    public static SvgImage? plus => LoadSVG("/Images/plus.svg", typeof(Images).Assembly);
    public static SvgImage? question => LoadSVG("/Images/question.svg", typeof(Images).Assembly);
    public static SvgImage? quote => LoadSVG("/Images/quote.svg", typeof(Images).Assembly);
    public static SvgImage? refresh => LoadSVG("/Images/refresh.svg", typeof(Images).Assembly);
    public static SvgImage? rotate => LoadSVG("/Images/rotate.svg", typeof(Images).Assembly);
    public static SvgImage? save => LoadSVG("/Images/save.svg", typeof(Images).Assembly);
    public static SvgImage? schedule => LoadSVG("/Images/schedule.svg", typeof(Images).Assembly);
    public static SvgImage? shoppingcart => LoadSVG("/Images/shoppingcart.svg", typeof(Images).Assembly);
    public static SvgImage? stock => LoadSVG("/Images/stock.svg", typeof(Images).Assembly);
    public static SvgImage? stock_receive => LoadSVG("/Images/stock_receive.svg", typeof(Images).Assembly);
    public static SvgImage? stock_relocate => LoadSVG("/Images/stock_relocate.svg", typeof(Images).Assembly);
    public static SvgImage? stock_stocktake => LoadSVG("/Images/stock_stocktake.svg", typeof(Images).Assembly);
    public static SvgImage? stock_transfer => LoadSVG("/Images/stock_transfer.svg", typeof(Images).Assembly);
    public static SvgImage? task => LoadSVG("/Images/task.svg", typeof(Images).Assembly);
    public static SvgImage? tick => LoadSVG("/Images/tick.svg", typeof(Images).Assembly);
    public static SvgImage? trolley => LoadSVG("/Images/trolley.svg", typeof(Images).Assembly);
    public static SvgImage? unlock => LoadSVG("/Images/unlock.svg", typeof(Images).Assembly);
    public static SvgImage? version => LoadSVG("/Images/version.svg", typeof(Images).Assembly);
    public static SvgImage? videolibrary => LoadSVG("/Images/videolibrary.svg", typeof(Images).Assembly);
    public static SvgImage? warehouse => LoadSVG("/Images/warehouse.svg", typeof(Images).Assembly);
    /// <summary>
    /// This is the end of the icon list. A new icon needs both a file under /Images/ in the same
    /// assembly and a property written in this same pattern.
    /// </summary>
    public static SvgImage? warning => LoadSVG("/Images/warning.svg", typeof(Images).Assembly);
}
