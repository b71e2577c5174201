/*
 * Declares dimension contracts: plain quantity, length, width, height and weight values, and
 * objects exposing an IDimensions.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IBaseDimensions
    {
        Double Quantity { get; set; }
        
        Double Length { get; set; }
        
        Double Width { get; set; }
        
        Double Height { get; set; }
        
        Double Weight { get; set; }
    }

    public interface IDimensioned
    {
        IDimensions Dimensions { get; }
    }

    public interface IDimensioned<out TDimensions> : IDimensioned where TDimensions : IDimensions
    {
        /// <summary>
        /// The new keyword hides the untyped base member, so implementers supply both getters.
        /// </summary>
        new TDimensions Dimensions { get; }
    }
}
