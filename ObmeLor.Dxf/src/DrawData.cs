/*
 * Tracks the colour in effect for nested blocks and turns DXF ACI colours into System.Drawing
 * colours, on top of the transform stack it inherits. Each push saves the current BlockColour on a
 * stack so that the matching pop restores it, and ResolveColour checks that stack to decide what
 * ByBlock means. Setting Graphics links the back end to this object, and each transform change is
 * then sent to it as a 2D matrix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using netDxf;
using netDxf.Entities;

namespace ObmeLor.Dxf;

public class DrawData : TransformData
{
    public Color BlockColour { get; set; } = Color.Black;

    /// <summary>
    /// Holds the enclosing colours; a non-empty stack means drawing is inside at least one block.
    /// </summary>
    private Stack<Color> _blockColours = new Stack<Color>();

    public void PushBlockColour(AciColor colour, EntityObject obj)
    {
        _blockColours.Push(BlockColour);
        BlockColour = ResolveColour(colour, obj);
    }

    public void PushBlockColour(Color colour)
    {
        _blockColours.Push(BlockColour);
        BlockColour = colour;
    }

    public void PopBlockColour()
    {
        // Pops must pair with pushes, because popping an empty stack throws.
        BlockColour = _blockColours.Pop();
    }

    /// <summary>
    /// ByBlock returns BlockColour only while a block colour is pushed. Otherwise ByBlock, like
    /// ByLayer, resolves the entity layer's colour again with no entity, and gives black when there
    /// is no layer. ACI index 7 maps to black, not white.
    /// </summary>
    public Color ResolveColour(AciColor colour, EntityObject obj)
    {
        if (colour.IsByBlock)
        {
            if (_blockColours.Count > 0)
            {
                return BlockColour;
            }
            else if (obj?.Layer != null)
            {
                return ResolveColour(obj.Layer.Color, null);
            }
            else
            {
                return Color.Black;
            }
        }
        else if (colour.IsByLayer)
        {
            if (obj?.Layer != null)
            {
                return ResolveColour(obj.Layer.Color, null);
            }
            else
            {
                return Color.Black;
            }
        }
        else if (colour.Index == 7)
        {
            return Color.Black;
        }
        else
        {
            return colour.ToColor();
        }
    }

    private IGraphics _graphics;
    public IGraphics Graphics
    {
        get => _graphics;
        set
        {
            _graphics = value;
            // Gives the back end a reference back to this object, so its text drawing can push,
            // alter and pop transforms here.
            _graphics.DrawData = this;
        }
    }

    protected override void UpdateTransform()
    {
        base.UpdateTransform();
        // Graphics must be set before any transform call, since each change is sent there with
        // only the XY part of the 4x4 matrix.
        Graphics.SetTransform(ProjectMatrix(Transform));
    }
}
