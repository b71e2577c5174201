/*
 * Loads manufacturing factories through CoreRepository with the given host, filter and optional
 * file name, and sorts them by their Sequence field.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingFactoryModel : CoreRepository<ManufacturingFactoryModel, ManufacturingFactoryShell, ManufacturingFactory>
{
    public ManufacturingFactoryModel(IModelHost host, System.Func<Filter<ManufacturingFactory>> filter, System.Func<string> filename = null) : base(host, filter, filename)
    {
    }

    public override SortOrder<ManufacturingFactory> Sort => new(x => x.Sequence);
}
