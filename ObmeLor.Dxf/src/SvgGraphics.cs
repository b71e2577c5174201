/*
 * Builds an SVG document from line drawing calls. Shapes are collected into groups that each carry
 * one transform. When the matrix from SetTransform differs from the current group's, a new group
 * starts and the previous one is appended if it has children. Finish appends the last group, so
 * the document is incomplete without it. Points, polygons, fonts, text and clears produce no
 * output.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;


using netDxf;
using netDxf.Entities;

using Svg;
using Svg.Transforms;

namespace ObmeLor.Dxf;

public class SvgGraphics : IGraphics
{
    public DrawData DrawData { get; set; }

    public SvgDocument Document { get; set; }

    /// <summary>
    /// Starts as the identity matrix.
    /// </summary>
    private Svg.Transforms.SvgMatrix _transform = new Svg.Transforms.SvgMatrix(new System.Drawing.Drawing2D.Matrix().Elements.ToList());
    private Matrix _groupTransform = new Matrix();

    /// <summary>
    /// Holds shapes drawn under the current matrix; it is not yet part of the document.
    /// </summary>
    private SvgGroup _group;

    public SvgGraphics(SvgDocument document)
    {
        Document = document;
        _group = new SvgGroup();

        // Black is the document-wide stroke, so black lines can omit their own stroke.
        Document.Stroke = new SvgColourServer(Color.Black);
    }

    private static string[][] _groupProps = new string[][]
    {
        new string[] { "stroke-width", "style" },
        new string[] { "vector-effect" }
    };

    private void PushGroup()
    {
        // Groups with no children are never added.
        if (_group.Children.Count > 0)
        {
            Document.Children.Add(_group);
        }
    }

    private void AddChild(SvgElement item)
    {
        var matrix = _transform.Matrix;
        // Compares matrix elements. While the matrix is still the identity, shapes go into the
        // first group, which has no transform.
        if (!object.Equals(matrix, _groupTransform))
        {
            PushGroup();
            _group = new SvgGroup();
            // The group keeps this SvgMatrix object; SetTransform replaces the reference rather
            // than changing it, so each earlier group keeps its own matrix.
            _group.Transforms = [_transform];
            _groupTransform = matrix;
        }

        _group.Children.Add(item);
    }

    public void SetTransform(Matrix transform)
    {
        _transform = new Svg.Transforms.SvgMatrix(transform.Elements.ToList());
    }

    public void DrawLine(Color color, float thickness, params PointF[] points)
    {
        if (points.Length == 2)
        {
            var line = new SvgLine()
            {
                StartX = points[0].X,
                StartY = points[0].Y,
                EndX = points[1].X,
                EndY = points[1].Y
            };
            // Black is left unset so the line inherits the document stroke.
            if (color != Color.Black)
            {
                line.Stroke = new SvgColourServer(color);
            }

            // Zero thickness becomes a one-unit hairline whose width the group transform does not
            // scale.
            if (thickness == 0)
            {
                line.StrokeWidth = 1.0F;
                line.CustomAttributes.Add("vector-effect", "non-scaling-stroke");
            }
            else
            {
                line.StrokeWidth = thickness;
            }

            AddChild(line);
        }
        else
        {
            var line = new SvgPolyline();
            if (color != Color.Black)
            {
                line.Stroke = new SvgColourServer(color);
            }

            foreach (var point in points)
            {
                // The polyline takes a flat list of alternating x and y values.
                line.Points.Add(point.X);
                line.Points.Add(point.Y);
            }

            if (thickness == 0)
            {
                line.StrokeWidth = 1.0F;
                line.CustomAttributes.Add("vector-effect", "non-scaling-stroke");
            }
            else
            {
                line.StrokeWidth = thickness;
            }

            AddChild(line);
        }
    }

    public void DrawPoint(Color color, float thickness, PointF point)
    {
    }

    public void FillPolygon(Color color, params PointF[] points)
    {
    }

    public void SetFont(float fontSize, FontStyle fontStyle = System.Drawing.FontStyle.Regular)
    {
    }

    public void SetFont(string fontName, float fontSize, System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular)
    {
    }

    public void DrawText(string text, Color color, PointF position, float rotation, TextFormat format)
    {
    }

    public void Clear(Color color)
    {
    }

    public void Finish()
    {
        // Appends the last group if it has any children.
        PushGroup();
    }

    public void DrawText(string text, Color color, PointF position, float rotation, float width, PointF scale)
    {
    }

    public void DrawText(string text, Color color, PointF position, float rotation, SizeF size, PointF scale)
    {
    }
}
