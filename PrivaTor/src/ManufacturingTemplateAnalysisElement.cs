using ObmeLor.Configuration;

namespace PrivaTor
{
    /// <summary>
    /// Declares the template analysis widget's dashboard element, joining it to the Manufacturing
    /// group with an empty properties class.
    /// </summary>
    public class ManufacturingTemplateAnalysisProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }

    public class ManufacturingTemplateAnalysisElement : DashboardElement<ManufacturingTemplateAnalysis, PrivaTor.WidgetGroups.Manufacturing, ManufacturingTemplateAnalysisProperties>
    {
    }
}
