/*
 * Chooses road or satellite imagery for a Google map layer.
 */
namespace ObmeLor.Wpf.DynamicGrid;

public enum GoogleImageryLayerType
{
    Road,
    Satellite
}
