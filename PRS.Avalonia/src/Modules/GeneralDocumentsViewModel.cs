namespace PRS.Avalonia.Modules;

/// <summary>
/// ViewModel behind the Site General Documents Module
/// </summary>
public class GeneralDocumentsViewModel : SiteModuleViewModel
{
    /// <inheritdoc />
    public override string Title => "General Documents";
}
