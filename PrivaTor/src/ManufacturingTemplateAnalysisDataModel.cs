/*
 * Gives a data model the display name "Manufacturing Template Analysis" and nothing more.
 */
using ObmeLor.Core;

namespace PrivaTor;

class ManufacturingTemplateAnalysisDataModel : DataModel
{
    public override string Name => "Manufacturing Template Analysis";
}
