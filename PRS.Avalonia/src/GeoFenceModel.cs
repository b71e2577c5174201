/*
 * Repository of geofences, built from a caller's filter and an optional function that supplies a
 * file name.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia;
public class GeoFenceModel: CoreRepository<GeoFenceModel, GeoFenceShell, GeoFence>
{
    public GeoFenceModel(IModelHost host, Func<Filter<GeoFence>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
