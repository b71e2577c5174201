/*
 * Hosts a mapping dialog for Quaravel integration data. The constructor hands every style, group,
 * supplier, discount and part set to the view model and keeps the three result callbacks. Pressing
 * OK runs three view model steps under a modal progress display, each on the window's dispatcher:
 * the update check, then the discount export, then the parts export. Only after that is the dialog
 * marked accepted. Cancel just rejects the dialog, and grid edits call back into the view model so
 * it can recheck what changed.
 */
using System;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;
using ObmeLor.WPF;

namespace PrivaTor.Integrations.Common
{
    public partial class QUARAVELMappingWindow
    {
        /// <summary>
        /// Receives each mapped part; it is passed to the view model's GetParts when OK is pressed.
        /// </summary>
        readonly Action<ProductLink, ProductStyleLink, IBaseDimensions, double, double> _partsCallback;
        /// <summary>
        /// May be null, since the constructor's labour argument is optional; it is passed on to
        /// GetParts unchanged.
        /// </summary>
        readonly Action<ActivityLink, TimeSpan, double> _labourCallback;
        /// <summary>
        /// Receives each supplier discount group and its value from the view model's GetDiscounts.
        /// </summary>
        readonly Action<SupplierDiscountGroupLink, double> _discountCallback;

        public QUARAVELMappingWindow(IntegrationSourceType sourceType,
                                    System.Collections.Generic.IEnumerable<IQuaravelStyle> styles,
                                    System.Collections.Generic.IEnumerable<IQuaravelGroup> groups,
                                    System.Collections.Generic.IEnumerable<IQuaravelSupplier> suppliers,
                                    System.Collections.Generic.IEnumerable<IQuaravelDiscount> discounts,
                                    System.Collections.Generic.IEnumerable<IQuaravelProfile> profiles,
                                    System.Collections.Generic.IEnumerable<IQuaravelGasket> gaskets,
                                    System.Collections.Generic.IEnumerable<IQuaravelComponent> components,
                                    System.Collections.Generic.IEnumerable<IQuaravelGlass> glass,
                                    System.Collections.Generic.IEnumerable<IQuaravelLabour> labour,
                                    Action<SupplierDiscountGroup, SupplierDiscountGroupIntegrationSource> populateDiscountCallback,
                                    Action<SupplierDiscountGroupLink, double> discountCallback,
                                    Action<ProductLink, ProductStyleLink, IBaseDimensions, double, double> partsCallback,
                                    Action<ActivityLink, TimeSpan, double>? labourCallback = null
                                )
        {
            // InitializeComponent loads the window's XAML; it comes before the assignments below,
            // which all go through ViewModel.
            InitializeComponent();

            _discountCallback = discountCallback;
            _partsCallback = partsCallback;
            _labourCallback = labourCallback;

            // Unlike the other three callbacks, this one is handed straight to the view model
            // rather than kept on the window.
            ViewModel.PopulateDiscountCallback = populateDiscountCallback;
            
            ViewModel.SourceType = sourceType;
            ViewModel.Styles = styles;
            ViewModel.Groups = groups;
            ViewModel.Suppliers = suppliers;
            ViewModel.Discounts = discounts;
            ViewModel.Profiles = profiles;
            ViewModel.Gaskets = gaskets;
            ViewModel.Components = components;
            ViewModel.Glass = glass;
            ViewModel.Labour = labour;
        }

        void CancelClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes a window shown with ShowDialog and tells the
            // caller nothing was accepted.
            DialogResult = false;
        }

        void OKClick(object sender, RoutedEventArgs e)
        {
            // The steps run in a fixed order: updates are checked before discounts and parts are
            // produced. Each is wrapped in Dispatcher.Invoke, so it runs on the window's UI thread
            // and finishes before the next progress message is reported.
            Progress.ShowModal("Processing", progress =>
            {
                progress.Report("Checking Updates");
                Dispatcher.Invoke(() => ViewModel.CheckUpdates());

                progress.Report("Getting Discounts");
                Dispatcher.Invoke(() => ViewModel.GetDiscounts(_discountCallback));

                progress.Report("Processing Items");
                Dispatcher.Invoke(() => ViewModel.GetParts(_partsCallback, _labourCallback));
            });
            // Reached once ShowModal returns; setting DialogResult to true closes a window opened
            // with ShowDialog and reports acceptance to the caller.
            DialogResult = true;
        }

        /// <summary>
        /// Typed overload that forwards any IQuaravel item sets straight to the view model, together
        /// with their callbacks.
        /// </summary>
        public void GetParts<TProfile, TGasket, TComponent, TGlass,TLabour>(System.Collections.Generic.IEnumerable<TProfile> profiles,
                                                                       System.Collections.Generic.IEnumerable<TGasket> gaskets,
                                                                       System.Collections.Generic.IEnumerable<TComponent> components,
                                                                       System.Collections.Generic.IEnumerable<TGlass> glasses,
                                                                       System.Collections.Generic.IEnumerable<TLabour> labour,
                                                                       Action<ProductLink, ProductStyleLink, IBaseDimensions, double, double> productCallback,
                                                                       Action<ActivityLink, TimeSpan, double> labourCallback)
            where TProfile : IQuaravelProfile 
            where TGasket : IQuaravelGasket 
            where TComponent: IQuaravelComponent 
            where TGlass : IQuaravelGlass 
            where TLabour : IQuaravelLabour
        {
            ViewModel.GetParts(profiles, gaskets,components,glasses,labour, productCallback, labourCallback);
        }

        void BaseDynamicGrid_OnOnChanged(object sender, EventArgs e)
        {
            // Each grid change makes the view model re-evaluate its changed state.
            ViewModel.CheckChanged();
        }
    }
}
