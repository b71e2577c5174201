/*
 * Turns DXF entities into drawable wrappers and drives the whole pipeline: loading a file or
 * stream into a DxfData, measuring entity bounds for AutoFit, and rendering the selected layout to
 * a bitmap, PDF or SVG. Each renderer builds a DrawData over its own graphics backend and sets up
 * the coordinate mapping. It then converts each entity of the layout's block with ConvertEl, draws
 * the non-null results in order and calls Finish. DXFToBitmap is the only entry point that catches
 * exceptions; it reports them through OnProcessError and returns them as an error result.
 */
using System.Drawing;
using ObmeLor.Core;
using netDxf;
using netDxf.Entities;
using netDxf.Objects;
using Svg;
using Syncfusion.Pdf;

namespace ObmeLor.Dxf;

public static class DxfUtils
{
    public delegate void ProcessError(string message);
    public static event ProcessError OnProcessError;

    /// <summary>
    /// Returns null for points, viewports and any entity type not listed, and callers skip null
    /// results.
    /// </summary>
    internal static IDxfObject ConvertEl(EntityObject el)
    {
        if (el is Line line) return new DxfLine { Line = line };
        if (el is Insert ins) return new DxfInsert(ins);
        if (el is Ellipse ell) return new DxfEllipse(ell);
        if (el is MText mText) return new DxfMText(mText);
        if (el is Polyline2D poly2) return new DxfPolyline2D(poly2);
        if (el is Dimension dim) return new DxfDimension(dim);
        if (el is Solid solid) return new DxfSolid(solid);
        if (el is netDxf.Entities.Point) return null;
        if (el is Viewport) return null;
        if (el is Arc arc) return new DxfArc(arc);
        if (el is Text text) return new DxfText(text);
        return null;
    }
    
    public static void DrawDxf(DxfData data, IGraphics graphics, float width, float height)
    {
        
        graphics.Clear(Color.White);
        
        var scaleX = data.Settings.ImageSize.Width / data.Size.Width;
        var scaleY = data.Settings.ImageSize.Height / data.Size.Height;
        // The smaller ratio fits the whole drawing while keeping its aspect ratio: a 400 by 100
        // drawing into an 800 by 600 image gives ratios 2 and 6, so the scale is 2.
        var scale = Math.Min(scaleX, scaleY);
        
        var dd = new DrawData { Graphics = graphics, Data = data };
            
        dd.Scale(scale, scale);
        // Moves Origin to zero so the drawing area starts at the image corner.
        dd.Translate(-data.Origin.X, -data.Origin.Y);
            
        foreach( var el in data.Layout.AssociatedBlock.Entities )
        {
                
            var dxf = ConvertEl(el);
            dxf?.Draw(dd);
        }
            
        graphics.Finish();
    }
    
    public static DxfData LoadDxf(string filename, DxfImportSettings settings = null)
    {
        using FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
        if( settings == null )
        {
            settings = new DxfImportSettings();
        }
        var doc = DxfDocument.Load(stream, settings.SupportFolders ?? []);
        doc.BuildDimensionBlocks = true;
        return new DxfData(doc, settings);
    }

    /// <summary>
    /// The stream is not disposed here, so the caller keeps ownership of it.
    /// </summary>
    public static DxfData LoadDxf(Stream stream, DxfImportSettings settings = null)
    {
        if( settings == null )
        {
            settings = new DxfImportSettings();
        }

        var doc = DxfDocument.Load(stream, settings.SupportFolders ?? []);
        return new DxfData(doc, settings);
    }
    public static RectangleF? CalculateDxfSize(DxfData data)
    {
        TransformData td = new TransformData()
        {
            Data = data
        };
        
        // The result stays null when no entity converts to a wrapper, and DxfData turns that into
        // its default area.
        RectangleF? bounds = null;
        foreach (var el in data.Document.Entities.All)
        {
            var dxf = ConvertEl(el);
            if (dxf != null)
            {
                var obj = dxf.GetBounds(td)!;
                bounds = Utils.CombineBounds(bounds, obj);
            }
        }

        return bounds;
    }
    
    public static Bitmap ProcessImage(DxfData data)
    {
        var scaleX = data.Settings.ImageSize.Width / data.Size.Width;
        var scaleY = data.Settings.ImageSize.Height / data.Size.Height;
        var scale = Math.Min(scaleX, scaleY);
        // With the example above the bitmap is 800 by 200, and the int cast truncates fractional
        // sizes.
        Bitmap bitmap = new Bitmap((int)(data.Size.Width * scale), (int)(data.Size.Height * scale));
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var gdi = new GdiGraphics(g);
            DrawDxf(data, gdi, bitmap.Width, bitmap.Height);
        }
        
        // Rotate180FlipX equals a vertical flip, which turns the drawing's upward y axis into the
        // bitmap's downward one.
        bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
        
        return bitmap;
    }

    public static PdfDocument ProcessPdf(DxfData data)
    {
        var result = new PdfDocument();
        result.PageSettings.Size = data.Size;
        result.PageSettings.SetMargins(0);
        var page = result.Pages.Add();
        
        var dd = new DrawData { Graphics = new PdfGraphics(page.Graphics), Data = data };
        dd.PushTransform();
        
        // PDF is flipped vertically
        dd.Translate(data.Size.Width / 2, data.Size.Height / 2);
        // Translating by half the size on both sides of the y mirror reflects the drawing about
        // the page centre. With a height of 50, a point at y 0 after the origin shift lands at 50,
        // and one at y 50 lands at 0.
        dd.Scale(1, -1);
        dd.Translate(-data.Size.Width / 2, -data.Size.Height / 2);
        dd.Translate(-data.Origin.X, -data.Origin.Y);

        // Paper space layouts draw the model space entities first and their own entities on top.
        // First throws if no layout is named Model.
        if (data.Layout.IsPaperSpace)
        {
            foreach (var el in data.Document.Layouts.First(x => x.Name == "Model").AssociatedBlock.Entities)
            {
                var dxf = ConvertEl(el);
                dxf?.Draw(dd);
            }
        }
        foreach( var el in data.Layout.AssociatedBlock.Entities )
        {
            var dxf = ConvertEl(el);
            if( dxf == null )
            {
                continue;
            }
            dxf.Draw(dd);
        }
        
        dd.PopTransform();
        
        dd.Graphics.Finish();
        return result;
    }
    
    public static SvgDocument ProcessSvg(DxfData data)
    {
        var result = new SvgDocument();

        // No transform is pushed here; the view box alone maps the drawing area onto the SVG
        // viewport.
        result.ViewBox = new SvgViewBox(data.Origin.X, data.Origin.Y, data.Size.Width, data.Size.Height);

        var svg = result;
        
        var graphics = new SvgGraphics(svg);

        var dd = new DrawData { Graphics = graphics, Data = data };
        
        foreach( var el in data.Layout.AssociatedBlock.Entities )
        {
            var dxf = ConvertEl(el);
            dxf?.Draw(dd);
        }
        dd.Graphics.Finish();
        return result;
    }

    public static Bitmap ProcessImage(Stream stream, DxfImportSettings settings = null)
    {
        return ProcessImage(LoadDxf(stream, settings));
    }
    
    public static Result<Bitmap, Exception> DXFToBitmap(string filename, DxfImportSettings settings = null)
    {
        // The file stream is disposed when the try block exits, whether or not ProcessImage
        // throws.
        try
        {
            using FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            return Result.Ok(ProcessImage(stream, settings));
        }
        catch (Exception ex)
        {
            // Handlers get only the message, while the full exception goes back in the result.
            OnProcessError?.Invoke(ex.Message);
            return Result.Error(ex);
        }
    }
}
