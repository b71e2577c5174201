/*
 * Two expression models: one holds a numeric Value, the other an optional string Code.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LogikalMeasurementModel: IExpressionModel<double>
    {
        public double Value { get; set; }
    }
    
    public class LogikalCodeModel: IExpressionModel<string>
    {
        public string? Code { get; set; }
    }
}
