/*
 * Builds a new packet stage by copying the timing, sequencing, quality and section fields from a
 * stage generator, and lists the generator columns that copy reads.
 * GetPacketGeneratorRequiredColumns names the same generator properties that
 * CreateManufacturingPacketStage reads, so generators should be loaded with at least those columns
 * before stages are created from them.
 */
using ObmeLor.Core;
using System;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public static class IManufacturingPacketGeneratorExtensions
    {
        public static Columns<T> GetPacketGeneratorRequiredColumns<T>() where T : IManufacturingPacketStageGenerator
        {
            Columns<T> result = Columns.None<T>();
            // Each expression casts to an interface so the column path names the interface member.
            // Sequence is reached through ISequenceable.
            return result.Add(x => ((IManufacturingPacketStageGenerator)x).Time)
                .Add(x => ((ISequenceable)x).Sequence)
                .Add(x => ((IManufacturingPacketStageGenerator)x).SequenceType)
                .Add(x => ((IManufacturingPacketStageGenerator)x).QualityChecks)
                .Add(x => ((IManufacturingPacketStageGenerator)x).Section.ID)
                .Add(x => ((IManufacturingPacketStageGenerator)x).Section.Name);
        }

        public static ManufacturingPacketStage CreateManufacturingPacketStage(this IManufacturingPacketStageGenerator gen)
        {
            // The stage starts as not yet worked: Started and Completed are DateTime.MinValue,
            // progress is 0 and quality is NotChecked. ManufacturingSection uses a nested
            // initializer without new, so ID and Name are set on the object the getter already
            // returns rather than on a new link.
            return new ManufacturingPacketStage()
            {
                Time = gen.Time,
                Sequence = gen.Sequence,
                SequenceType = gen.SequenceType,
                Started = DateTime.MinValue,
                PercentageComplete = 0,
                Completed = DateTime.MinValue,
                QualityChecks = gen.QualityChecks,
                QualityStatus = QualityStatus.NotChecked,
                QualityNotes = "",
                ManufacturingSection =
                {
                    ID = gen.Section.ID,
                    Name = gen.Section.Name,
                }
            };
        }
    }
}
