/*
 * Draws and measures a block reference by applying the insert's placement to each entity of its
 * block. The block's entities are converted to wrappers once, at construction, and entities with
 * no wrapper are left out. Draw and GetBounds then replay the same transform sequence inside a
 * push/pop pair.
 */
using System.Drawing;
using ObmeLor.Core;
using netDxf;
using netDxf.Entities;
using netDxf.Objects;

namespace ObmeLor.Dxf;

internal class DxfInsert : IDxfObject
{
    public Insert Insert { get; set; }
        
    public List<IDxfObject> Objects { get; set; }
        
    public DxfInsert(Insert insert)
    {
        Insert = insert;
        Objects = insert.Block.Entities.Select(DxfUtils.ConvertEl).NotNull().ToList();
    }
    
    public void Draw(DrawData data)
    {
        // Returning before the push leaves the transform stack untouched.
        if (!data.Data.ShouldDraw(Insert))
            return;
        data.PushTransform();
        
        // Translate the position
        data.Translate(new PointF((float)Insert.Position.X, (float)Insert.Position.Y));
        data.ArbitraryAxis(Insert.Normal);
        data.Rotate((float)Insert.Rotation);
        data.Scale((float)Insert.Scale.X, (float)Insert.Scale.Y);
        data.Translate(new PointF(-(float)Insert.Block.Origin.X, -(float)Insert.Block.Origin.Y));

        // The colour is pushed after the transform and popped before it, so the colour and
        // transform stacks unwind in mirror order.
        data.PushBlockColour(Insert.Color, Insert);
        
        foreach (var obj in Objects)
        {
            obj.Draw(data);
        }

        data.PopBlockColour();
        data.PopTransform();
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Insert))
            return null;
        // These steps must match the transform steps in Draw so that measured bounds agree with
        // the drawn geometry.
        data.PushTransform();
        
        // Translate the position
        data.Translate(new PointF((float)Insert.Position.X, (float)Insert.Position.Y));
        data.ArbitraryAxis(Insert.Normal);
        data.Rotate((float)Insert.Rotation);
        data.Scale((float)Insert.Scale.X, (float)Insert.Scale.Y);
        data.Translate(new PointF(-(float)Insert.Block.Origin.X, -(float)Insert.Block.Origin.Y));

        var bounds = Utils.CombineBounds(
            Objects.Select(x => x.GetBounds(data))
        );
        
        data.PopTransform();
        
        return bounds;
    }
}
