/*
 * Defines the abstract base for stock entities, which carry StockDimensions through
 * DimensionedEntity plus a ProductLink, and a static helper that ties a concrete stock type's
 * dimension members to its product. The helper builds two expression-tree paths: one to the
 * product's unit of measure, and one to the dimensions of the product's default instance. It then
 * makes seventeen LinkedProperties.Register calls. Each call pairs a member at the end of one path
 * with the matching member under the stock's own Dimensions.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Abstract class for entities that model Stock; ie have: 
    /// 1. One or more dimensions, and...
    /// 2. A product reference. 
    /// </summary>
    public abstract class StockEntity : DimensionedEntity<StockDimensions>
    {
        /// <summary>
        /// Abstract, so each concrete stock type supplies its own storage; both paths in
        /// LinkStockDimensions start from this property.
        /// </summary>
        public abstract ProductLink Product { get; set; }

        /// <summary>
        /// Generic over the concrete stock type, so every Register call names TStock rather than
        /// StockEntity as the owning type; each derived stock type gets its own set of seventeen
        /// registrations only when it is passed as the type argument here.
        /// </summary>
        public static void LinkStockDimensions<TStock>() where TStock : StockEntity
        {
            // Declared as an expression tree rather than a delegate, so the path is handed over as
            // data instead of being run here; this one instance is reused by all ten unit calls
            // below.
            Expression<Func<TStock, ProductDimensionUnitLink>> unitOfMeasure;
            
            unitOfMeasure = x => x.Product.UnitOfMeasure;
                        
            // Each call passes the shared path, a member of ProductDimensionUnitLink, the
            // same-named member under Dimensions.Unit, and null; the third type argument must
            // match that member's type, for example Guid for ID and string for Code.
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, Guid>(
                unitOfMeasure,
                x => x.ID,
                x => x.Dimensions.Unit.ID,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, string>(
                unitOfMeasure,
                x => x.Code,
                x => x.Dimensions.Unit.Code,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, string>(
                unitOfMeasure,
                x => x.Description,
                x => x.Dimensions.Unit.Description,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, bool>(
                unitOfMeasure,
                x => x.HasLength,
                x => x.Dimensions.Unit.HasLength,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, bool>(
                unitOfMeasure, 
                x => x.HasHeight,
                x => x.Dimensions.Unit.HasHeight,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, bool>(
                unitOfMeasure, 
                x => x.HasQuantity,
                x => x.Dimensions.Unit.HasQuantity,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, bool>(
                unitOfMeasure,
                x => x.HasWeight,
                x => x.Dimensions.Unit.HasWeight,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, bool>(
                unitOfMeasure, 
                x => x.HasWidth,
                x => x.Dimensions.Unit.HasWidth,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, string>(
                unitOfMeasure, 
                x => x.Formula,
                x => x.Dimensions.Unit.Formula,
                null
            );
            LinkedProperties.Register<TStock, ProductDimensionUnitLink, string>(
                unitOfMeasure, 
                x => x.Format,
                x => x.Dimensions.Unit.Format,
                null
            );
            
            // The second path goes through Product.DefaultInstance, so it ends at a
            // StockDimensions object, and the seven calls below pair its members directly with the
            // stock's own Dimensions members.
            Expression<Func<TStock, StockDimensions>> defaultDimensions;
            
            defaultDimensions = x => x.Product.DefaultInstance.Dimensions;

            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Height,
                x => x.Dimensions.Height,
                null
            );
            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Length,
                x => x.Dimensions.Length,
                null
            );
            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Quantity,
                x => x.Dimensions.Quantity,
                null
            );
            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Weight,
                x => x.Dimensions.Weight,
                null
            );
            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Width,
                x => x.Dimensions.Width,
                null
            );
            LinkedProperties.Register<TStock, StockDimensions, double>(
                defaultDimensions,
                x => x.Value,
                x => x.Dimensions.Value,
                null
            );
            // UnitSize is the only string in this group; the other six are double, matching the
            // third type argument of each call.
            LinkedProperties.Register<TStock, StockDimensions, string>(
                defaultDimensions,
                x => x.UnitSize,
                x => x.Dimensions.UnitSize,
                null
            );
        }

    }
}
