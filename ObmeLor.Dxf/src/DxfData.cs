/*
 * Holds a loaded DXF document with the chosen layout, the layer filter and the drawing area (Size
 * and Origin) that the renderers map onto their output. The area is computed on construction and
 * again whenever LayoutName is set. Under AutoFit it comes from the bounds of the drawable
 * entities, otherwise from the layout limits. ShouldDraw is the filter each entity wrapper checks
 * before drawing or measuring, and changing Layers alone does not recompute the area.
 */
using System.Drawing;

using netDxf;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;
namespace ObmeLor.Dxf;

public class DxfData
{
    public DxfDocument Document { get; set; }
    
    public DxfImportSettings Settings { get; set; }
    
    
    public SizeF Size { get; set; }
    public PointF Origin { get; set; }
    
    public Layout Layout { get; set; }

    public IEnumerable<string> LayoutNames => Document.Layouts.Select(x => x.Name);

    public HashSet<string> Layers { get; set; }
    
    /// <summary>
    /// A null set means no filter, so every layer passes.
    /// </summary>
    public bool HasLayer(Layer layer) => Layers == null || Layers.Contains(layer.Name);
    public void SetLayers(params string[] layers) => Layers = layers.ToHashSet();
    public void SetLayers(IEnumerable<string> layers) => Layers = layers.ToHashSet();
    public bool ShouldDraw(EntityObject obj)
    {
        return obj.IsVisible && HasLayer(obj.Layer);
    }
    
    public string LayoutName
    {
        get => Layout.Name;
        set
        {
            // First throws when no layout has this name.
            Layout = Document.Layouts.First(x => x.Name == value);
            UpdateSizeAndOrigin();
        }
    }
    
    public DxfData(DxfDocument document, DxfImportSettings settings)
    {
        Document = document;
        Settings = settings;
        
        
        // A null LayoutName picks the first layout. Layout must be set before the area is
        // computed, because the non-AutoFit branch reads its limits.
        Layout = settings.LayoutName != null ? document.Layouts.First(x => x.Name == settings.LayoutName) : document.Layouts.First();
        UpdateSizeAndOrigin();
    }
    
    private void UpdateSizeAndOrigin()
    {
        if( Settings.AutoFit )
        {
            var bounds = DxfUtils.CalculateDxfSize(this).GetValueOrDefault();
            // Increase the size a little bit
            var additional = 0.1f * Math.Min(bounds.Width, bounds.Height);
            
            // RectangleF treats a zero width or height as empty, so null or degenerate bounds get
            // a 100 by 100 default at the origin. Otherwise each side grows by 10% of the shorter
            // edge: bounds of 200 by 50 at (10, 20) give a margin of 5, so the area becomes 210 by
            // 60 at (5, 15).
            if( bounds.IsEmpty )
            {
                bounds.Size = new SizeF(100, 100);
                bounds.Location = new PointF(0, 0);
            }
            else
            {
                bounds.Size = new SizeF(bounds.Width + additional * 2, bounds.Height + additional * 2);
                bounds.Location = new PointF(bounds.X - additional, bounds.Y - additional);
            }
            
            Size = bounds.Size;
            Origin = bounds.Location;
            
        }
        else
        {
            
            Size = new SizeF(
                (float)(Layout.MaxLimit.X - Layout.MinLimit.X),
                (float)(Layout.MaxLimit.Y - Layout.MinLimit.Y)
            );

            Origin = new PointF(
                (float)Layout.MinLimit.X,
                (float)Layout.MinLimit.Y
            );
        }
    }
}
