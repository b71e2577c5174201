/*
 * Helpers for the DXF renderer. They apply a System.Drawing Matrix to single points and vectors
 * and read its rotation and scale. They convert between netDxf and System.Numerics vectors, and
 * build Matrix4x4 values whose new translation, scale or axis-angle rotation applies before the
 * existing matrix. They also grow bounding rectangles from rectangles or points. The bounding
 * helpers treat null as no bounds, and return null when nothing non-null is given.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using netDxf;
using System.Numerics;
using ObmeLor.Core;

namespace ObmeLor.Dxf;

internal static class Utils
{

    public static PointF Transform(this Matrix matrix, PointF point)
    {
        // TransformPoints works on an array in place, so a one-element array carries the point in
        // and out.
        PointF[] scratch = [point];
        matrix.TransformPoints(scratch);
        return scratch[0];
    }

    /// <summary>
    /// TransformVectors leaves out the matrix's translation, so only rotation, scale and shear
    /// apply.
    /// </summary>
    public static PointF TransformVector(this Matrix matrix, PointF point)
    {
        PointF[] scratch = [point];
        matrix.TransformVectors(scratch);
        return scratch[0];
    }

    public static float GetRotation(this Matrix matrix)
    {
        // Try to extract the rotation, transform (1,0) back into G-space
        // then get the atan2 of that, convert to degrees to get the angle of rotation
        var v = matrix.TransformVector(new PointF(1, 0));
        // For example, a 90-degree rotation sends (1,0) to (0,1), and Atan2(1, 0) gives 90.
        // Results lie from -180 to 180.
        return (float)(Math.Atan2(v.Y, v.X) * 180d / Math.PI);
    }

    public static float GetScale(this Matrix matrix)
    {
        var v = matrix.TransformVector(new PointF(1, 0));
        // Only the X axis is measured. For example, Scale(2, -1) gives 2, and a mirror on Y does
        // not show.
        return (float)(Math.Sqrt((v.X * v.X) + (v.Y * v.Y)));
    }

    public static float Mod(float x, float y)
    {
        // A floored modulo whose result takes the sign of y. For example, Mod(-30, 360) = -30 -
        // 360 * floor(-0.083) = 330. A y of zero gives NaN.
        return (float)(x - (y * Math.Floor(x / y)));
    }

    public static System.Numerics.Vector3 ToVec3(this netDxf.Vector3 vec)
    {
        return new System.Numerics.Vector3((float)vec.X, (float)vec.Y, (float)vec.Z);
    }

    public static netDxf.Vector3 ToNetVec3(this System.Numerics.Vector3 vec)
    {
        return new netDxf.Vector3(vec.X, vec.Y, vec.Z);
    }

    public static Matrix4x4 Translate(this Matrix4x4 matrix, float x, float y, float z)
    {
        // System.Numerics uses row vectors, so putting the new matrix on the left applies it to a
        // point before the existing matrix.
        return Matrix4x4.CreateTranslation(x, y, z) * matrix;
    }

    public static Matrix4x4 Scale(this Matrix4x4 matrix, float x, float y, float z)
    {
        return Matrix4x4.CreateScale(x, y, z) * matrix;
    }

    public static Matrix4x4 Rotate(this Matrix4x4 matrix, float x, float y, float z, float angle)
    {
        // The angle is in degrees. The result is a pure rotation only for a unit axis. For
        // example, with axis (0,0,1) at 90 degrees, M11 = 0 and M12 = 1, so the row vector (1,0,0)
        // becomes (0,1,0).
        float c = (float)Math.Cos(angle * Math.PI / 180);
        float s = (float)Math.Sin(angle * Math.PI / 180);
        return new Matrix4x4
        {
            M11 = x * x * (1 - c) + c,
            M21 = x * y * (1 - c) - z * s,
            M31 = x * z * (1 - c) + y * s,

            M12 = y * x * (1 - c) + z * s,
            M22 = y * y * (1 - c) + c,
            M32 = y * z * (1 - c) - x * s,

            M13 = z * x * (1 - c) - y * s,
            M23 = z * y * (1 - c) + x * s,
            M33 = z * z * (1 - c) + c,


            M14 = 0,
            M24 = 0,
            M34 = 0,

            M44 = 1,

            M43 = 0,
            M42 = 0,
            M41 = 0
        } * matrix;
    }

    public static RectangleF? CombineBounds(IEnumerable<RectangleF?> bounds)
    {
        // Nulls are skipped, and with none left the result is null. For example, (0,0,10,10) and
        // (5,-2,10,4) combine to X 0, Y -2, width 15, height 12.
        var enumerator = bounds.NotNull().GetEnumerator();
        if (!enumerator.MoveNext())
            return null;
        var result = enumerator.Current;
        while (enumerator.MoveNext())
        {
            var o = enumerator.Current;
            var newX = Math.Min(result.X, o.X);
            var newY = Math.Min(result.Y, o.Y);
            var newRight = Math.Max(result.Right, o.Right);
            var newBottom = Math.Max(result.Bottom, o.Bottom);
            // Right and Bottom are read before X and Y change. Setting X on a RectangleF keeps its
            // Width, which would move Right.
            result.X = newX;
            result.Y = newY;
            result.Height = newBottom - result.Y;
            result.Width = newRight - result.X;
        }

        return result;
    }

    public static RectangleF? CombineBounds(params RectangleF?[] bounds)
    {
        // The cast selects the IEnumerable overload; without it this call would bind to itself.
        return CombineBounds((IEnumerable<RectangleF?>)bounds);
    }

    public static RectangleF AddPoint(RectangleF rectangle, PointF point)
    {
        // For example, adding (20,-5) to (0,0,10,10) gives (0,-5,20,15).
        var newX = Math.Min(rectangle.X, point.X);
        var newY = Math.Min(rectangle.Y, point.Y);
        var newRight = Math.Max(rectangle.Right, point.X);
        var newBottom = Math.Max(rectangle.Bottom, point.Y);
        rectangle.X = newX;
        rectangle.Y = newY;
        rectangle.Height = newBottom - rectangle.Y;
        rectangle.Width = newRight - rectangle.X;

        return rectangle;
    }

    public static RectangleF? RectangleFromPoints(params PointF[] points)
    {
        if (points.Length == 0)
            return null;
        // The result starts as a zero-size rectangle at the first point. For example, (3,4) and
        // (1,9) give X 1, Y 4, width 2, height 5.
        var result = new RectangleF(points[0].X, points[0].Y, 0, 0);
        for (int i = 1; i < points.Length; i++)
        {
            var o = points[i];
            var newX = Math.Min(result.X, o.X);
            var newY = Math.Min(result.Y, o.Y);
            var newRight = Math.Max(result.Right, o.X);
            var newBottom = Math.Max(result.Bottom, o.Y);
            result.X = newX;
            result.Y = newY;
            result.Height = newBottom - result.Y;
            result.Width = newRight - result.X;
        }

        return result;
    }
}
