/*
 * Wraps a netDxf dimension. The constructor turns the entities in the dimension's block into
 * IDxfObject children once. Draw draws them between a push and a pop of the dimension's colour,
 * and GetBounds merges their bounds.
 */
using System.Drawing;
using netDxf.Entities;
using ObmeLor.Core;

namespace ObmeLor.Dxf;

internal class DxfDimension : IDxfObject
{
    public Dimension Dimension { get; set; }

    public List<IDxfObject> Objects { get; set; }
    public DxfDimension(Dimension dimension)
    {
        Dimension = dimension;
        // With no block, Objects stays empty. Draw then draws nothing, and GetBounds gets null
        // from CombineBounds.
        if (Dimension.Block is null)
        {
            Objects = new List<IDxfObject>();
            return;
        }

        Objects = Dimension.Block.Entities.Select(DxfUtils.ConvertEl).NotNull().ToList();
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Dimension))
            return;
        
        data.PushBlockColour(Dimension.Color, Dimension);
        
        foreach (var o in Objects)
        {
            o.Draw(data);
        }
        data.PopBlockColour();
    }

    public RectangleF? GetBounds(TransformData data)
    {
        return data.Data.ShouldDraw(Dimension)
            ? Utils.CombineBounds(Objects.Select(x => x.GetBounds(data)))
            : null;
    }
}
