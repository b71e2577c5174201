/*
 * Defines two virtual formulas on ManufacturingPacketStage, where TimeRemaining scales the stage's
 * Time by its PercentageRemaining.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingPacketStagePercentageRemaining : IFormula<ManufacturingPacketStage, object>
{
    /// <summary>
    /// Takes 100 less PercentageComplete, so a stage 30 percent complete yields 70.
    /// </summary>
    public Expression<Func<ManufacturingPacketStage, object>> Value => x => 100m;

    public Expression<Func<ManufacturingPacketStage, object>>[] Modifiers =>
    [
        x => x.PercentageComplete
    ];

    public FormulaOperator Operator => FormulaOperator.Subtract;
    public FormulaType Type => FormulaType.Virtual;
}

public class ManufacturingPacketStageTimeRemaining : IFormula<ManufacturingPacketStage, object>
{
    /// <summary>
    /// Time times PercentageRemaining times 0.01, so a Time of 10 with 70 remaining yields 7.
    /// </summary>
    public Expression<Func<ManufacturingPacketStage, object>> Value => x => x.Time;
    public Expression<Func<ManufacturingPacketStage, object>>[] Modifiers =>
    [
        x => x.PercentageRemaining,
        x => 0.01m
    ];

    public FormulaOperator Operator => FormulaOperator.Multiply;
    public FormulaType Type => FormulaType.Virtual;
}
