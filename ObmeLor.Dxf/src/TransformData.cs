/*
 * Keeps a current 4x4 world transform with a save and restore stack, plus operations that build
 * onto it and helpers that map DXF points and vectors through it to 2D. The translate, rotate,
 * scale, arbitrary-axis and pop operations call UpdateTransform so that subclasses can follow the
 * change. PushTransform doesn't call it, because the matrix is unchanged. Pushes and pops must
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;

using netDxf.Entities;

namespace ObmeLor.Dxf;

public class TransformData
{
    public DxfData Data { get; set; }

    public Matrix4x4 Transform { get; private set; } = Matrix4x4.Identity;
    private Stack<Matrix4x4> MatrixStack = new Stack<Matrix4x4>();

    public void PushTransform()
    {
        MatrixStack.Push(Transform);
    }

    public void TransformBy(Matrix4x4 matrix)
    {
        // System.Numerics uses row vectors, so matrix acts first in local coordinates and the
        // existing transform after it.
        Transform = matrix * Transform;
    }

    protected virtual void UpdateTransform() {}

    protected Matrix ProjectMatrix(Matrix4x4 matrix)
    {
        // Keeps the XY rotation and scale terms and the XY translation from the fourth row;
        // everything involving Z is dropped.
        var elements = new System.Numerics.Matrix3x2();
        elements.M11 = matrix.M11;
        elements.M12 = matrix.M12;
        elements.M21 = matrix.M21;
        elements.M22 = matrix.M22;
        elements.M31 = matrix.M41;
        elements.M32 = matrix.M42;
        return new System.Drawing.Drawing2D.Matrix
        {
            MatrixElements = elements
        };
    }

    public void PopTransform()
    {
        // Restores the last pushed matrix; popping an empty stack throws.
        Transform = MatrixStack.Pop();
        UpdateTransform();
    }

    /// <summary>
    /// Implements the DXF arbitrary axis algorithm. The columns are ax, ay and zAxis, so each
    /// output coordinate is the input's dot product with one of them; zAxis is used without
    /// normalising. An exact UnitZ returns identity.
    /// </summary>
    public static Matrix4x4 ArbitraryAxisMatrix(System.Numerics.Vector3 zAxis)
    {
        if (zAxis.Equals(Vector3.UnitZ))
        {
            return Matrix4x4.Identity;
        }

        Vector3 vy = Vector3.UnitY;
        Vector3 vz = Vector3.UnitZ;

        Vector3 ax;
        // For an extrusion near the Z axis the helper axis is world Y, otherwise world Z. For
        // (0,0,-1) this gives ax (-1,0,0) and ay (0,1,0), a mirror in X.
        if (Math.Abs(zAxis.X) < 1.0 / 64 && Math.Abs(zAxis.Y) < 1.0 / 64)
        {
            ax = Vector3.Cross(vy, zAxis);
        }
        else
        {
            ax = Vector3.Cross(vz, zAxis);
        }
        ax = Vector3.Normalize(ax);
        Vector3 ay = Vector3.Cross(zAxis, ax);
        ay = Vector3.Normalize(ay);

        return new Matrix4x4(
            ax.X, ay.X, zAxis.X, 0,
            ax.Y, ay.Y, zAxis.Y, 0,
            ax.Z, ay.Z, zAxis.Z, 0,
            0, 0, 0, 1
        );
    }

    public void ArbitraryAxis(netDxf.Vector3 zAxis)
    {
        // The arbitrary-axis matrix is applied in local coordinates, before the current transform.
        Transform = ArbitraryAxisMatrix(new System.Numerics.Vector3((float)zAxis.X, (float)zAxis.Y, (float)zAxis.Z)) * Transform;
        UpdateTransform();
    }

    public void ArbitraryAxis(System.Numerics.Vector3 zAxis)
    {
        Transform = ArbitraryAxisMatrix(zAxis) * Transform;
        UpdateTransform();
    }

    public void Translate(float x, float y)
    {
        Transform = Utils.Translate(Transform, x, y, 0);
        UpdateTransform();
    }

    public void Translate(PointF point)
    {
        Transform = Utils.Translate(Transform, point.X, point.Y, 0);
        UpdateTransform();
    }

    public void Rotate(float angle)
    {
        Transform = Utils.Rotate(Transform, 0, 0, 1, angle);
        UpdateTransform();
    }

    public void Scale(float scale)
    {
        // Scales both axes by the same factor.
        Scale(scale, scale);
    }

    public void Scale(float scaleX, float scaleY)
    {
        Transform = Utils.Scale(Transform, scaleX, scaleY, 1);
        UpdateTransform();
    }

    public PointF TransformPoint(float x, float y)
    {
        // A w of 1 includes translation; TransformVec uses w 0, so it moves direction and length
        // only.
        var result = Vector4.Transform(new Vector4(x, y, 0, 1), Transform);
        return new PointF(result.X, result.Y);
    }

    public PointF TransformPoint(PointF vec)
    {
        var result = Vector4.Transform(new Vector4(vec.X, vec.Y, 0, 1), Transform);
        return new PointF(result.X, result.Y);
    }

    public PointF TransformPoint(netDxf.Vector2 vec)
    {
        var result = Vector4.Transform(new Vector4((float)vec.X, (float)vec.Y, 0, 1), Transform);
        return new PointF(result.X, result.Y);
    }

    public PointF TransformPoint(netDxf.Vector3 vec)
    {
        var result = Vector4.Transform(new Vector4((float)vec.X, (float)vec.Y, (float)vec.Z, 1), Transform);
        // Z takes part in the mapping, so it can shift X and Y after an arbitrary-axis transform;
        // the resulting Z is dropped.
        return new PointF(result.X, result.Y);
    }

    public PointF TransformVec(PointF vec)
    {
        var result = Vector4.Transform(new Vector4(vec.X, vec.Y, 0, 0), Transform);
        return new PointF(result.X, result.Y);
    }

    public Vector2 TransformVec(Vector2 vec)
    {
        var result = Vector4.Transform(new Vector4(vec.X, vec.Y, 0, 0), Transform);
        return new Vector2(result.X, result.Y);
    }

    public float ScaleFactor()
    {
        // Gives the length of the transformed unit X vector. A scale of 2 followed by any rotation
        // gives 2; with non-uniform scale it reflects only the X axis.
        return TransformVec(new System.Numerics.Vector2(1, 0)).Length();
    }

    public static PointF ConvertPoint(netDxf.Vector2 vec)
    {
        return new PointF((float)vec.X, (float)vec.Y);
    }

    public static PointF ConvertPoint(netDxf.Vector3 vec)
    {
        // Drops Z without projecting.
        return new PointF((float)vec.X, (float)vec.Y);
    }
}
