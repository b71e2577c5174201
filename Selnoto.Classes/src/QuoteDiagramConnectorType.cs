/*
 * Four connector shapes, each with one shorter alias, for example Orthogonal equals
 * OrthogonalLine, value 1.
 */
namespace Selnoto.Classes
{
    public enum QuoteDiagramConnectorType
    {
        StraightLine = 0,
        OrthogonalLine = 1,
        CubicBezier = 2,
        QuadraticBezier = 3,
        Straight = StraightLine, Orthogonal = OrthogonalLine, CubicCurve = CubicBezier, QuadraticCurve = QuadraticBezier
    }
}
