/*
 * Base entity whose subclasses supply typed Dimensions, also returned untyped through the explicit
 * IDimensioned member.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class DimensionedEntity<TDimensions> : Entity, IDimensioned<TDimensions>
        where TDimensions : IDimensions
    {
        public abstract TDimensions Dimensions { get; set; }

        IDimensions IDimensioned.Dimensions => Dimensions;
    }

}
