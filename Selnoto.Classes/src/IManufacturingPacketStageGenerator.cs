/*
 * Describes a sequenceable stage template: a time span, sequence type, quality checks text and
 * manufacturing section, all read-only.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IManufacturingPacketStageGenerator: ISequenceable
    {
        TimeSpan Time { get; }
        SequenceType SequenceType { get; }
        string QualityChecks { get; }
        ManufacturingSectionLink Section { get; }
    }
}
