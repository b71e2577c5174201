/*
 * Defines derived values for a manufacturing packet: two multiplication formulas over its
 * dimensions, and three summed TimeSpan aggregates over its child records. The formulas multiply
 * Height by each modifier in turn, with a final constant scale factor. Each aggregate matches
 * child rows to the packet by comparing a child's parent or packet ID with the packet's ID, then
 * sums one TimeSpan per packet.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ManufacturingPacketArea: IFormula<ManufacturingPacket, Object>
    {
        /// <summary>
        /// Area multiplies Height by Width and then by 0.000001. For example, Height 2000 and Width
        /// 1000 give 2,000,000 × 0.000001 = 2.
        /// </summary>
        public Expression<Func<ManufacturingPacket, object?>> Value => x => x.Height;

        public Expression<Func<ManufacturingPacket, object>>[] Modifiers =>
            [
                x => x.Width,
                _ => 0.000001M
            ];

        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Calculation;
    }

    public class ManufacturingPacketVolume: IFormula<ManufacturingPacket, Object>
    {
        /// <summary>
        /// Volume multiplies Height by Width, Length and 0.000000001. For example, 2000 × 1000 ×
        /// 500 gives 1,000,000,000 × 0.000000001 = 1.
        /// </summary>
        public Expression<Func<ManufacturingPacket, object?>> Value => x => x.Height;

        public Expression<Func<ManufacturingPacket, object>>[] Modifiers =>
            [
                x => x.Width,
                x => x.Length,
                _ => 0.000000001M
            ];

        public FormulaOperator Operator => FormulaOperator.Multiply;
        public FormulaType Type => FormulaType.Calculation;
    }
    
    public class ManufacturingPacketTime : CoreAggregate<ManufacturingPacket, ManufacturingPacketStage, TimeSpan>
    {
        /// <summary>
        /// Sums the planned Time of every stage whose Parent.ID equals the packet's ID, as paired
        /// in Links.
        /// </summary>
        public override Expression<Func<ManufacturingPacketStage, TimeSpan>> Aggregate => x => x.Time;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<ManufacturingPacketStage, object?>>, Expression<Func<ManufacturingPacket, object?>>> Links => new Dictionary<Expression<Func<ManufacturingPacketStage, object?>>, Expression<Func<ManufacturingPacket, object?>>>() { { x => x.Parent.ID, x => x.ID } };
    }

    public class ManufacturingPacketTimeRemaining : CoreAggregate<ManufacturingPacket, ManufacturingPacketStage, TimeSpan>
    {
        /// <summary>
        /// Sums TimeRemaining over the packet's stages, matched by the same Parent.ID to ID link as
        /// the planned time.
        /// </summary>
        public override Expression<Func<ManufacturingPacketStage, TimeSpan>> Aggregate => x => x.TimeRemaining;
        public Expression<Func<ManufacturingPacketStage, Guid>> Link => x => x.Parent.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<ManufacturingPacketStage, object?>>, Expression<Func<ManufacturingPacket, object?>>> Links => new Dictionary<Expression<Func<ManufacturingPacketStage, object?>>, Expression<Func<ManufacturingPacket, object?>>>() { { x => x.Parent.ID, x => x.ID } };
    }
    
    public class ManufacturingPacketActualTime: CoreAggregate<ManufacturingPacket, ManufacturingHistory, TimeSpan>
    {
        /// <summary>
        /// Sums the recorded WorkDuration of history rows whose Packet.ID equals the packet's ID.
        /// This gives the time actually worked, as opposed to the stage-based planned and remaining
        /// times.
        /// </summary>
        public override Expression<Func<ManufacturingHistory, TimeSpan>> Aggregate => x => x.WorkDuration;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<ManufacturingHistory, object?>>, Expression<Func<ManufacturingPacket, object?>>> Links => new Dictionary<Expression<Func<ManufacturingHistory, object?>>, Expression<Func<ManufacturingPacket, object?>>>() { { x => x.Packet.ID, x => x.ID } };
    }
}
