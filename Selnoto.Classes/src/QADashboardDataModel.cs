/*
 * Data model named "QA Dashboard" that declares no tables of its own.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QADashboardDataModel : DataModel
    {
        public override string Name => "QA Dashboard";
    }
}
