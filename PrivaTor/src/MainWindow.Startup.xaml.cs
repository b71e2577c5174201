/*
 * Runs the early start-up work for the main window and supplies an attached property that rounds
 * ribbon control borders. Preload wires report, import and digital-form hooks. It then registers
 * classes, script assemblies and database update scripts on three parallel tasks and waits for all
 * of them. After that it registers modules and, for a standalone database, starts the local
 * engine. A failure to open that database is kept in startupException instead of thrown. AutoLogin
 * stores its result in loginStatus, so later start-up code can inspect both. RibbonCornerRadius
 * copies one CornerRadius onto named borders inside a control's template, both when the value
 * changes and when the control loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selnoto.Classes;
using Selnoto.Stores;
using Fluent;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using PRS.Shared;

namespace PrivaTor
{
    using PRS_Shared_Utils = PRSSharedUtils;
    public partial class MainWindow : RibbonWindow, IPanelHostControl
    {
        private enum ConnectionFailedResult
        {
            Quit,
            Restart,
            Ok
        }
        // Set by Preload and AutoLogin, the steps of the start-up sequence kept in this file.
        private Exception? startupException;
        /// <summary>
        /// Stays null until AutoLogin has run.
        /// </summary>
        private ValidationStatus? loginStatus;

        private void Preload(IProgress<string> progress)
        {
            // Both hooks check CanDesignReports each time they run, not once here, so permissions
            // from a later login apply.
            DynamicGridUtils.PreviewReport = (t, m) => ReportUtils.PreviewReport(t, m, false, Security.IsAllowed<CanDesignReports>());
            DynamicGridUtils.PrintMenu = (e, s, m, p) => ReportUtils.PrintMenu(e, s, m, Security.IsAllowed<CanDesignReports>(), p);
            
            ImportFactory.Register(typeof(ExcelImporter<>), "Excel File", "Excel Files (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm");
            ImportFactory.Register(typeof(CustomImporter<>), "Custom", "All Files (*.*)|*.*");
            
            FormUtils.Register();
            // The upload-status callback posts its visibility change through the Dispatcher so the
            // element is changed on the UI thread; the connectivity check reports false while
            // _transport is null.
            DigitalFormDocumentFactory.Init(new WpfDigitalFormDocumentHandler(b =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    BackgroundUploadStatus.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
                });
            }, () => _transport?.IsConnected() ?? false));
            DigitalFormDocumentFactory.Run();

            Logger.Send(LogType.Information, "", "Registering Classes");
            progress.Report("Registering Classes");
            // The three registration jobs run in parallel, and this call blocks until all of them
            // finish; if any job throws, WaitAll throws an AggregateException that is not caught
            // here and leaves Preload.
            Task.WaitAll(new List<Task>
            {
                    Task.Run(() =>
                    {
                        CoreUtils.RegisterClasses(new Assembly[] { typeof(TaskGrid).Assembly });
                        CoreUtils.RegisterClasses();
                        SelnotoUtils.RegisterClasses();
                        StoreUtils.RegisterClasses();
                        PRS_Shared_Utils.RegisterClasses();
                        WPFUtils.RegisterClasses();
                        ReportUtils.RegisterClasses();
                        ObmeLor.Configuration.ConfigurationUtils.RegisterClasses();
                    }),
                    Task.Run(() =>
                    {
                        // Assembly.Load throws if either RoslynPad assembly cannot be found, which
                        // fails this task and so the whole WaitAll.
                        ScriptDocument.DefaultAssemblies.AddRange(new[] { Assembly.Load("RoslynPad.Roslyn.Windows"), Assembly.Load("RoslynPad.Editor.Windows"), typeof(Control).Assembly, typeof(MessageBox).Assembly, typeof(SolidColorBrush).Assembly }
                        );
                        ScriptDocument.Initialize();
                    }),
                    Task.Run(() => {
                        DatabaseUpdateScripts.RegisterScripts();
                    }),
                }.ToArray());


            Logger.Send(LogType.Information, "", "Configuring Application");
            progress.Report("Configuring Application");

            // Runs only after every registration task has finished.
            RegisterModules(progress);

            if (DatabaseType == DatabaseType.Standalone) {

                progress.Report("Starting local database...");
                try {
                    StartLocalDatabase(progress);
                } catch (Exception ex)
                {
                    // The stored message joins the database file name, the error message and its
                    // stack trace, separated by blank lines.
                    startupException = new Exception($"Unable to open database ({App.DatabaseSettings.FileName})\n\n{ex.Message}\n\n{ex.StackTrace}");
                }
            }
        }

        private void AutoLogin()
        {
            loginStatus = TryAutoLogin();
        }
    }

    /// <summary>
    /// Attached property that sets one corner radius on known border parts of a control's template.
    /// </summary>
    public static class RibbonCornerRadius
    {
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached(
            "Radius",
            typeof(CornerRadius),
            typeof(RibbonCornerRadius),
            new PropertyMetadata(new CornerRadius(0), OnRadiusChanged)
        );

        /// <summary>
        /// Template part names to search for; names that a template lacks are skipped.
        /// </summary>
        private static readonly string[] HighlightBorderNames = [
            "border", "PART_ButtonBorder", "downBorder", "selectedBorder", "mouseOverBorder"
        ];

        public static CornerRadius GetRadius(DependencyObject element)
        {
            return (CornerRadius)element.GetValue(RadiusProperty);
        }

        public static void SetRadius(DependencyObject element, CornerRadius value)
        {
            element.SetValue(RadiusProperty, value);
        }

        private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Control control)
                return;

            // Applied at once for controls whose template already exists; removing the handler
            // before adding it keeps exactly one Loaded subscription, however often the radius
            // changes.
            ApplyRadius(control);

            // Apply after loaded to ensure Template exists
            control.Loaded -= OnControlLoaded;
            control.Loaded += OnControlLoaded;
        }

        private static void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Control control)
                return;
            ApplyRadius(control);
        }

        private static void ApplyRadius(Control control)
        {
            // Builds the template if it has not been built yet, so that FindName below can see its
            // parts.
            control.ApplyTemplate();

            if (control.Template == null)
                return;

            var radius = GetRadius(control);

            foreach (var name in HighlightBorderNames)
            {
                // Parts that are missing, or that are not Borders, are left untouched.
                if (control.Template.FindName(name, control) is Border border)
                {
                    border.CornerRadius = radius;
                }
            }
        }
    }
}
