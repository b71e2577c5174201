/*
 * Repository for manufacturing packet stages that forwards host, filter and optional file name to
 * CoreRepository and overrides no sort order.
 */
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingPacketStageModel : CoreRepository<ManufacturingPacketStageModel, ManufacturingPacketStageShell, ManufacturingPacketStage>
{
    public ManufacturingPacketStageModel(IModelHost host, System.Func<Filter<ManufacturingPacketStage>> filter, System.Func<string> filename = null) : base(host, filter, filename)
    {
    }

}
