using Avalonia;
using Avalonia.Markup.Xaml;

namespace PRS.Avalonia;

[Uses(typeof(ObmeLor.Avalonia.SelnotoAvaloniaApplication))]
public class ResourceAssemblyInfo
{
    
}
