using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using ObmeLor.Avalonia;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObmeLor.Avalonia.Tests.TestApp))]

namespace ObmeLor.Avalonia.Tests;

/// <summary>
/// An app as the clients set one up: the Fluent theme, the library's theme resources, and views
/// found from view models by name.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://ObmeLor.Avalonia/"))
            { Source = new Uri("avares://ObmeLor.Avalonia/src/Theme/Resources.axaml") });
        DataTemplates.Add(new FuncDataTemplate<IViewModelBase>((viewModel, _) =>
            (Control)Activator.CreateInstance(viewModel.GetType().Assembly
                .GetType(viewModel.GetType().FullName!.Replace("ViewModel", "View"))!)!));
    }
}
