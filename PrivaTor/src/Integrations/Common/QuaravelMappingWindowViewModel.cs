/*
 * Backs a WPF window that matches incoming bill-of-materials items in nine categories (styles,
 * groups, suppliers, discounts, profiles, gaskets, components, glass, labour) against stored
 * mapping records and entities. Assigning one of the item collections fires its change callback.
 * That callback runs ExtractMappings on a worker task, waits for it, stores the resulting mapping
 * list and calls CheckChanged, which rebuilds the visible section list and the MappingsComplete
 * flag on the dispatcher. Per-category checkbox properties, seeded from the loaded settings, gate
 * CheckChanged, GetParts, GetDiscounts and CheckUpdates. The Create and AfterCreate commands fill
 * in newly created entities from their mappings, and CheckUpdates re-applies the same logic to
 * entities that are already mapped when a category's update type is Enforce.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using Inflector;
using Humanizer;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Integration;
using ObmeLor.Integration.Quaravel;
using Microsoft.Xaml.Behaviors.Core;
using PRS.Shared;
using PRSDimensionUtils;

namespace PrivaTor.Integrations.Common;

/// <summary>
/// State lives in dependency properties that the window binds to directly, and their change
/// callbacks drive the mapping refresh and the completeness check.
/// </summary>
public class QUARAVELMappingWindowViewModel : DependencyObject
{
    /// <summary>
    /// Loaded once in the constructor. It supplies the initial checkbox states, the unit-of-measure
    /// and treatment-type links used when populating entities, and the per-category update type
    /// that CheckUpdates reads.
    /// </summary>
    private readonly LogikalSettings _settings;
    /// <summary>
    /// True while a CheckChanged rebuild is queued on the dispatcher, so repeated calls in the same
    /// turn queue only one rebuild. It is cleared at the start of that rebuild.
    /// </summary>
    private bool _checkChangedPending;
    /// <summary>
    /// Plain holder handed to the product callback in GetParts. Each category fills only the
    /// dimensions it uses and the rest stay at zero; for example, a profile part carries only
    /// Length.
    /// </summary>
    private class RawDimensions : IBaseDimensions
    {
        public double Quantity { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
    }

    /// <summary>
    /// Registered with empty metadata, so it reads as the enum's default value until it is set, and
    /// it has no change callback.
    /// </summary>
    private static readonly DependencyProperty SourceTypeProperty =
        DependencyProperty.Register(nameof(SourceType), typeof(IntegrationSourceType),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());
    public LogikalSettings Settings => _settings;

    /// <summary>
    /// Each category checkbox defaults to true and is turned off here when the settings mark that
    /// category Ignore. Only assignments that actually change a value fire SectionCheckedChanged,
    /// and the pending flag keeps those to one queued rebuild.
    /// </summary>
    public QUARAVELMappingWindowViewModel()
    {
        _settings = new GlobalConfiguration<LogikalSettings>("").Load(true);
        
        StylesChecked = _settings.UpdateStyles != LogikalUpdateType.Ignore;
        GroupsChecked = _settings.UpdateGroups != LogikalUpdateType.Ignore;
        SuppliersChecked = _settings.UpdateSuppliers != LogikalUpdateType.Ignore;
        DiscountsChecked = _settings.UpdateDiscounts != LogikalUpdateType.Ignore;
        ProfilesChecked = _settings.UpdateProfiles != LogikalUpdateType.Ignore;
        GasketsChecked = _settings.UpdateGaskets != LogikalUpdateType.Ignore;
        ComponentsChecked = _settings.UpdateComponents != LogikalUpdateType.Ignore;
        GlassChecked = _settings.UpdateGlass != LogikalUpdateType.Ignore;
        LabourChecked = _settings.UpdateLabour != LogikalUpdateType.Ignore;
    }
    public IntegrationSourceType SourceType
    {
        get => (IntegrationSourceType)GetValue(SourceTypeProperty);
        set => SetValue(SourceTypeProperty, value);
    }
    
    
    /// <summary>
    /// Fires only when a different collection is assigned. It resolves mappings for the style codes
    /// on a worker task, blocks the calling thread until that finishes, then stores StyleMappings
    /// and queues CheckChanged. Assigning null or a value of another type returns early and leaves
    /// the previous StyleMappings in place.
    /// </summary>
    private static readonly DependencyProperty StylesProperty =
        DependencyProperty.Register(nameof(Styles), typeof(IEnumerable<IQuaravelStyle>), typeof(QUARAVELMappingWindowViewModel),
            new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                if (d is not QUARAVELMappingWindowViewModel model) return;
                if (e.NewValue is not IEnumerable<IQuaravelStyle> styles) return;

                var task = model.ExtractMappings<ProductStyleIntegrationSource, IQuaravelStyle, ProductStyle,
                    ProductStyleLink>(styles, (logikal, mapping) =>
                {
                    // Cost and StyleType are copied onto the mapping every time, whether it was
                    // loaded or newly made. StyleType later decides which treatment type
                    // PopulateStyle links.
                    mapping.Cost = logikal.Cost;
                    mapping.StyleType = logikal.StyleType;
                }, x => x.Code);

                // Wait rethrows any failure from the worker as an AggregateException inside the
                // property setter, so StyleMappings is not replaced in that case.
                task.Wait();

                model.StyleMappings = task.Result;
                model.CheckChanged();
            }));
    public IEnumerable<IQuaravelStyle> Styles
    {
        get => GetValue(StylesProperty) as IEnumerable<IQuaravelStyle>;
        set => SetValue(StylesProperty, value);
    }

    /// <summary>
    /// Same flow as Styles. Each mapping keeps the slash-separated Parent path that PopulateGroup
    /// later walks to build the group hierarchy.
    /// </summary>
    private static readonly DependencyProperty GroupsProperty = DependencyProperty.Register(nameof(Groups),
        typeof(IEnumerable<IQuaravelGroup>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelGroup> groups) return;

            Task<List<ProductGroupIntegrationSource>> task =
                model.ExtractMappings<ProductGroupIntegrationSource, IQuaravelGroup, ProductGroup, ProductGroupLink>(groups,
                    (logikal, mapping) => { mapping.Parent = logikal.Parent; }, x => x.Code);

            task.Wait();

            model.GroupMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelGroup> Groups
    {
        get => GetValue(GroupsProperty) as IEnumerable<IQuaravelGroup>;
        set => SetValue(GroupsProperty, value);
    }

    /// <summary>
    /// No populate action is passed, so supplier mappings carry only code, description and the
    /// resolved entity. Their entity IDs are what CreateSupplierProducts and PopulateDiscountGroup
    /// look up by supplier code.
    /// </summary>
    private static readonly DependencyProperty SuppliersProperty = DependencyProperty.Register(nameof(Suppliers),
        typeof(IEnumerable<IQuaravelSupplier>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelSupplier> suppliers) return;

            Task<List<SupplierIntegrationSource>> task =
                model.ExtractMappings<SupplierIntegrationSource, IQuaravelSupplier, Supplier, SupplierLink>(suppliers, null,
                    x => x.Code);

            task.Wait();

            model.SupplierMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelSupplier> Suppliers
    {
        get => GetValue(SuppliersProperty) as IEnumerable<IQuaravelSupplier>;
        set => SetValue(SuppliersProperty, value);
    }

    /// <summary>
    /// Each mapping keeps the supplier code and the discount value. PopulateDiscountGroup resolves
    /// the supplier code to an entity, and GetDiscounts reports the value.
    /// </summary>
    private static readonly DependencyProperty DiscountsProperty = DependencyProperty.Register(nameof(Discounts),
        typeof(IEnumerable<IQuaravelDiscount>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelDiscount> discounts) return;

            Task<List<SupplierDiscountGroupIntegrationSource>> task = model.ExtractMappings<
                SupplierDiscountGroupIntegrationSource, IQuaravelDiscount, SupplierDiscountGroup,
                SupplierDiscountGroupLink>(discounts, (logikal, mapping) =>
            {
                mapping.Supplier = logikal.SupplierCode;
                mapping.Discount = logikal.Discount;
            }, x => x.Code);

            task.Wait();

            model.DiscountMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelDiscount> Discounts
    {
        get => GetValue(DiscountsProperty) as IEnumerable<IQuaravelDiscount>;
        set => SetValue(DiscountsProperty, value);
    }

    /// <summary>
    /// Profiles are the only category here that writes TreatmentParameters and MillCost.
    /// CreateTreatmentParams and CreateSupplierProducts later read those values through
    /// PopulateProduct.
    /// </summary>
    private static readonly DependencyProperty ProfilesProperty = DependencyProperty.Register(nameof(Profiles),
        typeof(IEnumerable<IQuaravelProfile>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelProfile> profiles) return;

            Task<List<ProductIntegrationSource>> task = model.ExtractMappings<ProductIntegrationSource, IQuaravelProfile,
                Product, ProductLink>(profiles, (logikal, mapping) =>
            {
                mapping.Style = logikal.Finish;
                // The profile unit from settings is copied onto the mapping's dimensions before
                // Length is set, so the length is recorded against that unit.
                mapping.Dimensions.Unit.CopyFrom(model.Settings.ProfileUom);
                mapping.Dimensions.Length = logikal.Length;
                mapping.Group = logikal.Group;
                mapping.Supplier = logikal.Supplier;
                mapping.Cost = logikal.Cost;
                mapping.MillCost = logikal.MillCost;
                mapping.Quantity = logikal.Quantity;
                // These keys are the ones CreateTreatmentParams checks with ContainsKey; this
                // callback sets only Paint and Anodize, not Tape or Varnish.
                mapping.TreatmentParameters[QuaravelStyleType.Paint] = logikal.PaintPerimeter;
                mapping.TreatmentParameters[QuaravelStyleType.Anodize] = logikal.AnodizePerimeter;

            }, x => x.Code);

            task.Wait();

            model.ProfileMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelProfile> Profiles
    {
        get => GetValue(ProfilesProperty) as IEnumerable<IQuaravelProfile>;
        set => SetValue(ProfilesProperty, value);
    }

    /// <summary>
    /// Like profiles but without mill cost or treatment parameters. Length is recorded against the
    /// gasket unit from settings.
    /// </summary>
    private static readonly DependencyProperty GasketsProperty = DependencyProperty.Register(nameof(Gaskets),
        typeof(IEnumerable<IQuaravelGasket>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelGasket> gaskets) return;

            Task<List<ProductIntegrationSource>> task = model.ExtractMappings<ProductIntegrationSource, IQuaravelGasket,
                Product, ProductLink>(gaskets, (logikal, mapping) =>
            {
                mapping.Group = logikal.Group;
                mapping.Supplier = logikal.Supplier;
                mapping.Style = logikal.Finish;
                mapping.Dimensions.Unit.CopyFrom(model.Settings.GasketUom);
                mapping.Dimensions.Length = logikal.Length;
                mapping.Cost = logikal.Cost;
                mapping.Quantity = logikal.Quantity;
            }, x => x.Code);

            task.Wait();

            model.GasketMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelGasket> Gaskets
    {
        get => GetValue(GasketsProperty) as IEnumerable<IQuaravelGasket>;
        set => SetValue(GasketsProperty, value);
    }


    /// <summary>
    /// Components record pack size as the dimension quantity. This is separate from the mapping
    /// Quantity, which GetParts passes as the part quantity.
    /// </summary>
    private static readonly DependencyProperty ComponentsProperty = DependencyProperty.Register(
        nameof(Components), typeof(IEnumerable<IQuaravelComponent>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelComponent> components) return;

            Task<List<ProductIntegrationSource>> task =
                model.ExtractMappings<ProductIntegrationSource, IQuaravelComponent, Product, ProductLink>(components,
                    (logikal, mapping) =>
                    {
                        mapping.Dimensions.Unit.CopyFrom(model.Settings.ComponentUom);
                        mapping.Dimensions.Quantity = logikal.PackSize;
                        mapping.Quantity = logikal.Quantity;
                        mapping.Cost = logikal.Cost;
                        mapping.Group = logikal.Group;
                        mapping.Supplier = logikal.Supplier;
                        mapping.Style = logikal.Finish;
                    }, x => x.Code);

            task.Wait();

            model.ComponentMappings = task.Result;
            model.CheckChanged();
        }));
    public IEnumerable<IQuaravelComponent> Components
    {
        get => GetValue(ComponentsProperty) as IEnumerable<IQuaravelComponent>;
        set => SetValue(ComponentsProperty, value);
    }
    
    /// <summary>
    /// Glass records height and width against the glass unit from settings and uses Treatment as
    /// its style code.
    /// </summary>
    private static readonly DependencyProperty GlassProperty = DependencyProperty.Register(nameof(Glass),
        typeof(IEnumerable<IQuaravelGlass>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelGlass> glass) return;

            Task<List<ProductIntegrationSource>> task =
                model.ExtractMappings<ProductIntegrationSource, IQuaravelGlass, Product, ProductLink>(glass,
                    (logikal, mapping) =>
                    {
                        mapping.Group = logikal.Group;
                        mapping.Supplier = logikal.Supplier;
                        mapping.Dimensions.Unit.CopyFrom(model.Settings.GlassUom);
                        mapping.Dimensions.Height = logikal.Height;
                        mapping.Dimensions.Width = logikal.Width;
                        mapping.Style = logikal.Treatment;
                        mapping.Quantity = logikal.Quantity;
                        mapping.Cost = logikal.Cost;
                    }, x => x.Code);

            task.Wait();

            model.GlassMappings = task.Result;
            model.CheckChanged();
        }));

    public IEnumerable<IQuaravelGlass> Glass
    {
        get => GetValue(GlassProperty) as IEnumerable<IQuaravelGlass>;
        set => SetValue(GlassProperty, value);
    }

    /// <summary>
    /// Only quantity is copied. GetParts reads hours and cost from the incoming labour items rather
    /// than from these mappings.
    /// </summary>
    private static readonly DependencyProperty LabourProperty = DependencyProperty.Register(
        nameof(Labour), typeof(IEnumerable<IQuaravelLabour>), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not IEnumerable<IQuaravelLabour> labour) return;

            Task<List<ActivityIntegrationSource>> task =
                model.ExtractMappings<ActivityIntegrationSource, IQuaravelLabour, Activity, ActivityLink>(labour,
                    (logikal, mapping) =>
                    {
                        mapping.Quantity = logikal.Quantity;
                    }, x => x.Code);
            
            task.Wait();
            
            model.LabourMappings = task.Result;
            model.CheckChanged();
        }));

    public IEnumerable<IQuaravelLabour> Labour
    {
        get => GetValue(LabourProperty) as IEnumerable<IQuaravelLabour>;
        set => SetValue(LabourProperty, value);
    }

    /// <summary>
    /// Shared callback for the nine category checkboxes. Any toggle reruns CheckChanged, so
    /// unchecked sections drop out of the list and completeness is recomputed.
    /// </summary>
    private static void SectionCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is QUARAVELMappingWindowViewModel model)
            model.CheckChanged();
    }

    /// <summary>
    /// Defaults to true. Setting it writes the same value to all nine category flags. Toggling a
    /// single category does not write back to this flag.
    /// </summary>
    private static readonly DependencyProperty SelectAllCheckedProperty = DependencyProperty.Register(
        nameof(SelectAllChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        {
            if (d is not QUARAVELMappingWindowViewModel model) return;
            if (e.NewValue is not bool isChecked) return;

            model.StylesChecked = isChecked;
            model.GroupsChecked = isChecked;
            model.SuppliersChecked = isChecked;
            model.DiscountsChecked = isChecked;
            model.ProfilesChecked = isChecked;
            model.GasketsChecked = isChecked;
            model.ComponentsChecked = isChecked;
            model.GlassChecked = isChecked;
            model.LabourChecked = isChecked;
        }));

    public bool SelectAllChecked
    {
        get => (bool)GetValue(SelectAllCheckedProperty);
        set => SetValue(SelectAllCheckedProperty, value);
    }

    /// <summary>
    /// Written by the Styles callback. GetParts and CreateSupplierProduct also read it to resolve
    /// style codes to style entities.
    /// </summary>
    private static readonly DependencyProperty StyleMappingsProperty =
        DependencyProperty.Register(nameof(StyleMappings), typeof(List<ProductStyleIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductStyleIntegrationSource> StyleMappings
    {
        get => GetValue(StyleMappingsProperty) as List<ProductStyleIntegrationSource>;
        set => SetValue(StyleMappingsProperty, value);
    }

    private static readonly DependencyProperty StylesCheckedProperty = DependencyProperty.Register(
        nameof(StylesChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool StylesChecked
    {
        get => (bool)GetValue(StylesCheckedProperty);
        set => SetValue(StylesCheckedProperty, value);
    }

    /// <summary>
    /// PopulateProfile, PopulateGasket, PopulateComponent and PopulateGlass read this list to set a
    /// product's group from its group code.
    /// </summary>
    private static readonly DependencyProperty GroupMappingsProperty =
        DependencyProperty.Register(nameof(GroupMappings), typeof(List<ProductGroupIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductGroupIntegrationSource> GroupMappings
    {
        get => GetValue(GroupMappingsProperty) as List<ProductGroupIntegrationSource>;
        set => SetValue(GroupMappingsProperty, value);
    }

    private static readonly DependencyProperty GroupsCheckedProperty = DependencyProperty.Register(
        nameof(GroupsChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool GroupsChecked
    {
        get => (bool)GetValue(GroupsCheckedProperty);
        set => SetValue(GroupsCheckedProperty, value);
    }

    /// <summary>
    /// CreateSupplierProducts and PopulateDiscountGroup use this list to resolve supplier codes to
    /// supplier entities.
    /// </summary>
    private static readonly DependencyProperty SupplierMappingsProperty =
        DependencyProperty.Register(nameof(SupplierMappings), typeof(List<SupplierIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<SupplierIntegrationSource> SupplierMappings
    {
        get => GetValue(SupplierMappingsProperty) as List<SupplierIntegrationSource>;
        set => SetValue(SupplierMappingsProperty, value);
    }

    /// <summary>
    /// GetDiscounts matches incoming discounts against this list by code.
    /// </summary>
    private static readonly DependencyProperty DiscountMappingsProperty =
        DependencyProperty.Register(nameof(DiscountMappings), typeof(List<SupplierDiscountGroupIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<SupplierDiscountGroupIntegrationSource> DiscountMappings
    {
        get => GetValue(DiscountMappingsProperty) as List<SupplierDiscountGroupIntegrationSource>;
        set => SetValue(DiscountMappingsProperty, value);
    }


    private static readonly DependencyProperty SuppliersCheckedProperty = DependencyProperty.Register(
        nameof(SuppliersChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool SuppliersChecked
    {
        get => (bool)GetValue(SuppliersCheckedProperty);
        set => SetValue(SuppliersCheckedProperty, value);
    }

    private static readonly DependencyProperty DiscountsCheckedProperty = DependencyProperty.Register(
        nameof(DiscountsChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool DiscountsChecked
    {
        get => (bool)GetValue(DiscountsCheckedProperty);
        set => SetValue(DiscountsCheckedProperty, value);
    }


    /// <summary>
    /// Gaskets, components and glass share this element type. The list a product mapping sits in
    /// decides which GetParts branch reports it and which populate method CheckUpdates applies.
    /// </summary>
    private static readonly DependencyProperty ProfileMappingsProperty =
        DependencyProperty.Register(nameof(ProfileMappings), typeof(List<ProductIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductIntegrationSource> ProfileMappings
    {
        get => GetValue(ProfileMappingsProperty) as List<ProductIntegrationSource>;
        set => SetValue(ProfileMappingsProperty, value);
    }

    private static readonly DependencyProperty ProfilesCheckedProperty = DependencyProperty.Register(
        nameof(ProfilesChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool ProfilesChecked
    {
        get => (bool)GetValue(ProfilesCheckedProperty);
        set => SetValue(ProfilesCheckedProperty, value);
    }

    private static readonly DependencyProperty GasketMappingsProperty =
        DependencyProperty.Register(nameof(GasketMappings), typeof(List<ProductIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductIntegrationSource> GasketMappings
    {
        get => GetValue(GasketMappingsProperty) as List<ProductIntegrationSource>;
        set => SetValue(GasketMappingsProperty, value);
    }
    
    private static readonly DependencyProperty GasketsCheckedProperty = DependencyProperty.Register(
        nameof(GasketsChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool GasketsChecked
    {
        get => (bool)GetValue(GasketsCheckedProperty);
        set => SetValue(GasketsCheckedProperty, value);
    }

    private static readonly DependencyProperty ComponentMappingsProperty =
        DependencyProperty.Register(nameof(ComponentMappings), typeof(List<ProductIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductIntegrationSource> ComponentMappings
    {
        get => GetValue(ComponentMappingsProperty) as List<ProductIntegrationSource>;
        set => SetValue(ComponentMappingsProperty, value);
    }

    private static readonly DependencyProperty ComponentsCheckedProperty = DependencyProperty.Register(
        nameof(ComponentsChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool ComponentsChecked
    {
        get => (bool)GetValue(ComponentsCheckedProperty);
        set => SetValue(ComponentsCheckedProperty, value);
    }

    private static readonly DependencyProperty GlassMappingsProperty = DependencyProperty.Register(
        nameof(GlassMappings), typeof(List<ProductIntegrationSource>),
        typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata());

    public List<ProductIntegrationSource> GlassMappings
    {
        get => GetValue(GlassMappingsProperty) as List<ProductIntegrationSource>;
        set => SetValue(GlassMappingsProperty, value);
    }

    private static readonly DependencyProperty GlassCheckedProperty = DependencyProperty.Register(
        nameof(GlassChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool GlassChecked
    {
        get => (bool)GetValue(GlassCheckedProperty);
        set => SetValue(GlassCheckedProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so like the other mapping lists it defaults to null until the
    /// Labour callback sets it.
    /// </summary>
    private static readonly DependencyProperty LabourMappingsProperty =
        DependencyProperty.Register(nameof(LabourMappings), typeof(List<ActivityIntegrationSource>),
            typeof(QUARAVELMappingWindowViewModel));

    public List<ActivityIntegrationSource> LabourMappings
    {
        get => GetValue(LabourMappingsProperty) as List<ActivityIntegrationSource>;
        set => SetValue(LabourMappingsProperty, value);
    }
    
    private static readonly DependencyProperty LabourCheckedProperty = DependencyProperty.Register(
        nameof(LabourChecked), typeof(bool), typeof(QUARAVELMappingWindowViewModel),
        new FrameworkPropertyMetadata(true, SectionCheckedChanged));

    public bool LabourChecked
    {
        get => (bool)GetValue(LabourCheckedProperty);
        set => SetValue(LabourCheckedProperty, value);
    }

    /// <summary>
    /// CheckChanged clears and refills this collection in place, so bindings to it stay attached.
    /// Each entry pairs a section caption with its icon.
    /// </summary>
    private static readonly DependencyProperty SectionsProperty =
        DependencyProperty.Register(nameof(Sections), typeof(CoreObservableCollection<KeyValuePair<string, ImageSource>>), typeof(QUARAVELMappingWindowViewModel),
            new PropertyMetadata(new CoreObservableCollection<KeyValuePair<string, ImageSource>>()));

    public CoreObservableCollection<KeyValuePair<string, ImageSource>> Sections
    {
        get => (CoreObservableCollection<KeyValuePair<string, ImageSource>>)GetValue(SectionsProperty);
        set => SetValue(SectionsProperty, value);
    }

    /// <summary>
    /// Nullable so CheckChanged can clear it while the list is rebuilt. Afterwards it is restored
    /// by matching the caption.
    /// </summary>
    private static readonly DependencyProperty SelectedSectionProperty =
        DependencyProperty.Register(nameof(SelectedSection), typeof(KeyValuePair<string, ImageSource>?),
            typeof(QUARAVELMappingWindowViewModel));

    public KeyValuePair<string, ImageSource>? SelectedSection
    {
        get => (KeyValuePair<string, ImageSource>?)GetValue(SelectedSectionProperty);
        set => SetValue(SelectedSectionProperty, value);
    }

    /// <summary>
    /// False until the first queued CheckChanged runs. After that it reflects whether every checked
    /// category that has mappings is fully linked.
    /// </summary>
    private static readonly DependencyProperty MappingsCompleteProperty = DependencyProperty.Register(
        nameof(MappingsComplete), typeof(bool), typeof(QUARAVELMappingWindowViewModel), new PropertyMetadata(false));

    public bool MappingsComplete
    {
        get => (bool)GetValue(MappingsCompleteProperty);
        set => SetValue(MappingsCompleteProperty, value);
    }

    /// <summary>
    /// Builds one mapping per incoming item on a worker task. It queries stored mappings whose Code
    /// is among the item codes, then entities whose code (read through the entitycode expression)
    /// is in the same list. Each item reuses the stored mapping with its code, or gets a new
    /// mapping linked to the entity with that code when one exists. Description and the populate
    /// action are applied in both cases, changing loaded mappings in memory only, since nothing is
    /// saved here.
    /// </summary>
    private Task<List<TCode>> ExtractMappings<TCode, TType, TEntity, TLink>(IEnumerable<TType> items,
        Action<TType, TCode> populate, System.Linq.Expressions.Expression<Func<TEntity, string>> entitycode)
        where TCode : BaseIntegrationSource<TEntity, TLink>, IRemotable, IPersistent, new()
        where TType : IQuaravelItem
        where TEntity : Entity, IRemotable, IPersistent, new()
        where TLink : EntityLink<TEntity>
    {
        return Task.Run(() =>
        {
            // Distinct keeps the query lists short. For example, item codes A, B, A become A, B,
            // while the loop below still walks all three items.
            var codes = items.Select(x => x.Code).Distinct().ToArray();

            // Loads local columns plus the linked entity ID, which is the value CheckChanged tests
            // for completeness.
            var mappings = new Client<TCode>().Query(
                    Filter<TCode>.Where(x => x.Code).InList(codes),
                    Columns.Local<TCode>().Add(x => x.Entity.ID))
                .ToArray<TCode>();

            // Compiled once so the same code selector serves the query filter, the loaded column
            // and the in-memory match below.
            var getcode = entitycode.Compile();
            var entities =
                new Client<TEntity>().Query(
                        Filter<TEntity>.Where(entitycode).InList(codes), 
                        Columns.None<TEntity>().Add(x => x.ID).Add(entitycode))
                    .ToArray<TEntity>();

            var result = new List<TCode>();
            foreach (var _item in items)
            {
                // Matching is ordinal and case-sensitive. Items with duplicate codes find the same
                // stored mapping object, so the result can hold one instance twice and the
                // populate action runs on it once per item, with the last item's values remaining.
                var _mapping = mappings.FirstOrDefault(x => string.Equals(x.Code, _item.Code));
                
                if (_mapping == null)
                {
                    // When there is no stored mapping, a new object is made per item, so duplicate
                    // codes give separate mapping objects.
                    _mapping = new TCode();
                    _mapping.Code = _item.Code;
                    var entity = entities.FirstOrDefault(x => string.Equals(getcode(x), _item.Code));
                    // When no entity has this code, the mapping's entity ID is left as
                    // constructed.
                    if (entity != null)
                        _mapping.Entity.ID = entity.ID;
                }

                _mapping.Description = _item.Description;

                populate?.Invoke(_item, _mapping);
                result.Add(_mapping);
            }

            return result;

        });

    }

    /// <summary>
    /// Rebuilds the section list and MappingsComplete on the dispatcher rather than at once. A
    /// batch of property changes, such as SelectAllChecked setting nine flags, therefore yields a
    /// single rebuild that sees the final values.
    /// </summary>
    public void CheckChanged()
    {
        if (_checkChangedPending) return;
        _checkChangedPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _checkChangedPending = false;

            // Remembers the caption of the current section so the same section can be reselected
            // after the list is rebuilt.
            var selected = SelectedSection?.Key ?? "";

            Sections.Clear();
            SelectedSection = null;

            // A section appears only when its checkbox is on and its mapping list has at least one
            // entry. The order of these lines fixes the order shown.
            if (StylesChecked && (StyleMappings?.Any() ?? false)) Sections.Add(new("Styles", Lucide.palette));
            if (GroupsChecked && (GroupMappings?.Any() ?? false)) Sections.Add(new("Groups", Lucide.boxes));
            if (SuppliersChecked && (SupplierMappings?.Any() ?? false)) Sections.Add(new("Suppliers", Lucide.warehouse));
            if (DiscountsChecked && (DiscountMappings?.Any() ?? false))
                Sections.Add(new("Discounts", Lucide.receipt));
            if (ProfilesChecked && (ProfileMappings?.Any() ?? false)) Sections.Add(new("Profiles", Lucide.layers));
            if (GasketsChecked && (GasketMappings?.Any() ?? false))
                Sections.Add(new("Gaskets", Lucide.cog));
            if (ComponentsChecked && (ComponentMappings?.Any() ?? false))
                Sections.Add(new("Components", Lucide.screw));
            if (GlassChecked && (GlassMappings?.Any() ?? false)) Sections.Add(new("Glass", Lucide.square));
            if (LabourChecked && (LabourMappings?.Any() ?? false)) Sections.Add(new("Labour", Lucide.award));

            // Reselects the previous caption if it is still listed, otherwise the first section,
            // or null when no section is listed. For example, with Profiles selected and
            // ProfilesChecked turned off, the selection moves to the first remaining section.
            SelectedSection = Sections.Any(x => string.Equals(x.Key, selected))
                ? Sections.First(x => string.Equals(x.Key, selected))
                : Sections.FirstOrDefault();

            // A category counts as complete when it is unchecked, has no mappings, or every
            // mapping links to a non-empty entity ID. For example, three profile mappings with one
            // unlinked make profilescomplete false, and so MappingsComplete false.
            var stylecomplete = !StylesChecked || (StyleMappings?.Any() != true) || (StyleMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var groupscomplete = !GroupsChecked || (GroupMappings?.Any() != true) ||
                                 (GroupMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var supplierscomplete = !SuppliersChecked || (SupplierMappings?.Any() != true) ||
                                    (SupplierMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var discountscomplete = !DiscountsChecked || (DiscountMappings?.Any() != true) ||
                                    (DiscountMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var profilescomplete = !ProfilesChecked || (ProfileMappings?.Any() != true) ||
                                   (ProfileMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var gasketscomplete = !GasketsChecked || (GasketMappings?.Any() != true) ||
                                  (GasketMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var componentscomplete = !ComponentsChecked || (ComponentMappings?.Any() != true) ||
                                     (ComponentMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var glasscomplete = !GlassChecked || (GlassMappings?.Any() != true) ||
                                (GlassMappings?.All(x => x.Entity.ID != Guid.Empty) == true);
            var labourcomplete = !LabourChecked || (LabourMappings?.Any() != true) ||
                                 (LabourMappings?.All(x => x.Entity.ID != Guid.Empty) == true);

            MappingsComplete = stylecomplete && groupscomplete && supplierscomplete && discountscomplete &&
                               profilescomplete && gasketscomplete && componentscomplete && glasscomplete &&
                               labourcomplete;
        }));
    }


    /// <summary>
    /// Handles the grid's create request for a style. Arguments of any other type are ignored. The
    /// new entity is filled from its mapping and given a note. Each read of this property builds a
    /// new command object.
    /// </summary>
    public ICommand CreateStyle => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<ProductStyle, ProductStyleIntegrationSource> args)
        {
            PopulateStyle(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Used both when a style is created and, through CheckUpdates, when an Enforce update is
    /// re-applied to an existing style.
    /// </summary>
    private void PopulateStyle(ProductStyle entity, ProductStyleIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Description = mapping.Description ?? "";

        // Maps the source style type to the treatment type configured in settings; for example, an
        // Anodize style takes AnodisedType. Any other style type falls back to a new link.
        var link = mapping.StyleType == QuaravelStyleType.Paint ? _settings.PowdercoatedType :
            mapping.StyleType == QuaravelStyleType.Anodize ? _settings.AnodisedType :
            mapping.StyleType == QuaravelStyleType.Varnish ? _settings.VarnishedType :
            mapping.StyleType == QuaravelStyleType.Tape ? _settings.TapedType :
            new TreatmentTypeLink();

        entity.TreatmentType.ID = link.ID;
        // Only styles with a non-empty treatment type get a treatment product. An existing product
        // with the style's code is reused, otherwise a new one is made. Either way it is saved
        // only if something changed.
        if (entity.TreatmentType.ID != Guid.Empty)
        {
            var product = new Client<Product>().Query(Filter<Product>.Where(x => x.Code).IsEqualTo(entity.Code),
                Columns.Local<Product>()).ToArray<Product>().FirstOrDefault();
            if (product == null)
            {
                product = new Product();
                product.Problem.Notes = new[] { "Created from BOM Integration Window" };
            }

            product.Code = entity.Code;
            product.Name = entity.Description;
            product.TreatmentType.ID = entity.TreatmentType.ID;
            if (product.IsChanged()) Client.Save(product, "Created from QUARAVEL Mapping Window");

            // Both the stock and the manufacturing treatment product links point at this same
            // product.
            entity.StockTreatmentProduct.ID = product.ID;
            entity.ManufacturingTreatmentProduct.ID = product.ID;
        }
    }


    /// <summary>
    /// Handles the grid's create request for a group. Arguments of any other type are ignored.
    /// </summary>
    public ICommand CreateGroup => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<ProductGroup, ProductGroupIntegrationSource> args)
        {
            PopulateGroup(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Resolves the mapping's Parent path into a chain of groups, creating and saving any missing
    /// level, then points the entity at the deepest level. CheckUpdates also calls it, so an
    /// Enforce update can create missing ancestor groups too.
    /// </summary>
    public void PopulateGroup(ProductGroup entity, ProductGroupIntegrationSource mapping)
    {
        Guid parent = Guid.Empty;

        // For example, " doors / hinges/ " becomes DOORS, HINGES. Blank segments are dropped, so a
        // path with no segments leaves parent at Guid.Empty. Split is called directly on
        // mapping.Parent, so it must be non-null.
        string[] ancestry = mapping.Parent.Split('/')
            .Select(x => x.Trim().ToUpper())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        // One query fetches every ancestor code at once. Each level is matched by code only,
        // wherever that group currently sits in the tree.
        var parents = new Client<ProductGroup>()
            .Query(Filter<ProductGroup>.Where(x => x.Code).InList(ancestry), Columns.None<ProductGroup>()
                .Add(x => x.ID)
                .Add(x => x.Code)).ToArray<ProductGroup>();

        foreach (var parentcode in ancestry)
        {
            // This is an exact, case-sensitive comparison against the upper-cased segment.
            var _parent = parents.FirstOrDefault(x => Equals(x.Code, parentcode));

            if (_parent == null)
            {
                // A missing level is created under the previous level, described by its
                // title-cased code and saved at once so the next level can reference its ID.
                _parent = new ProductGroup();
                _parent.Code = parentcode;
                _parent.Description = !string.IsNullOrWhiteSpace(parentcode) ? parentcode.Titleize() : "";
                _parent.Parent.ID = parent;
                _parent.Problem.Notes = new[] { "Created from BOM Integration Window" };
                Client.Save(_parent, "Created from QUARAVEL Mapping Window");
            }

            // The chain advances to this level's ID, so after the loop parent holds the deepest
            // group; for DOORS, HINGES that is HINGES.
            parent = _parent.ID;
        }


        entity.Parent.ID = parent;

        entity.Code = mapping.Code ?? "";
        entity.Description = mapping.Description ?? "";
    }

    /// <summary>
    /// Handles the grid's create request for a supplier. Arguments of any other type are ignored.
    /// </summary>
    public ICommand CreateSupplier => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Supplier, SupplierIntegrationSource> args)
        {
            PopulateSupplier(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );

    /// <summary>
    /// Copies the mapping's code and description onto the supplier's code and name, with null
    /// values written as empty strings.
    /// </summary>
    private void PopulateSupplier(Supplier entity, SupplierIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Name = mapping.Description ?? "";
    }

    /// <summary>
    /// Handles the grid's create request for a discount group. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateDiscount => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<SupplierDiscountGroup, SupplierDiscountGroupIntegrationSource> args)
        {
            PopulateDiscountGroup(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Marks the group as a product-group discount and links its supplier. The supplier mappings
    /// already loaded are tried first, and the database is queried by code only when no mapping has
    /// that code.
    /// </summary>
    private void PopulateDiscountGroup(SupplierDiscountGroup entity, SupplierDiscountGroupIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Description = mapping.Description ?? "";
        entity.Type = SupplierDiscountGroupType.ProductGroup;

        // A matching mapping still yields a value even when its entity is not linked yet, so the
        // query below is skipped and that mapping's entity ID is used as it is.
        Guid? supplier = SupplierMappings?.FirstOrDefault(x => string.Equals(x.Code, mapping.Supplier))?.Entity.ID;
        if (!supplier.HasValue)
        {
            // When no supplier has that code, the supplier link is set to Guid.Empty.
            supplier = new Client<Supplier>().Query(Filter<Supplier>.Where(x => x.Code).IsEqualTo(mapping.Supplier),
                Columns.None<Supplier>().Add(x => x.ID)).ToArray<Supplier>().FirstOrDefault()?.ID ?? Guid.Empty;
        }

        entity.Supplier.ID = supplier.Value;
    }

    /// <summary>
    /// Set from within the assembly. AfterCreateDiscountGroup and Enforce updates invoke it,
    /// letting outside code apply the discount value, which this class never writes onto the group
    /// itself.
    /// </summary>
    internal Action<SupplierDiscountGroup, SupplierDiscountGroupIntegrationSource> PopulateDiscountCallback { get; set; }

    /// <summary>
    /// Forwards to PopulateDiscountCallback when the argument type matches. No note is added here.
    /// </summary>
    public ICommand AfterCreateDiscountGroup => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<SupplierDiscountGroup, SupplierDiscountGroupIntegrationSource> args)
        {
            PopulateDiscount(args.Entity, args.Mapping);
        }
    }
    );

    private void PopulateDiscount(SupplierDiscountGroup entity, SupplierDiscountGroupIntegrationSource mapping)
    {
        PopulateDiscountCallback?.Invoke(entity, mapping);
    }


    /// <summary>
    /// Handles the grid's create request for a profile product. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateProfile => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Product, ProductIntegrationSource> args)
        {
            PopulateProfile(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Sets code, name and the profile unit of measure from settings. When a group mapping has the
    /// same group code, that mapping's entity becomes the group; with no match, the existing group
    /// is kept.
    /// </summary>
    private void PopulateProfile(Product entity, ProductIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Name = mapping.Description ?? "";

        entity.UnitOfMeasure.ID = _settings.ProfileUom.ID; ;
        var group = GroupMappings
            ?.FirstOrDefault(x => Equals(x.Code, mapping.Group));
        if (group != null)
        {
            entity.Group.ID = group.Entity.ID;
        }
    }

    /// <summary>
    /// Shared by every product category. The treatment and supplier-product records it saves
    /// reference entity.ID.
    /// </summary>
    public ICommand AfterCreateProduct => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Product, ProductIntegrationSource> args)
        {
            PopulateProduct(args.Entity, args.Mapping);
        }
    }
    );

    /// <summary>
    /// Tries all four treatment types in turn, then the supplier products. Each step saves its own
    /// records at once, separately from the batch save in CheckUpdate.
    /// </summary>
    private void PopulateProduct(Product entity, ProductIntegrationSource mapping)
    {
        CreateTreatmentParams(entity, mapping, QuaravelStyleType.Paint, Settings.PowdercoatedType);
        CreateTreatmentParams(entity, mapping, QuaravelStyleType.Anodize, Settings.AnodisedType);
        CreateTreatmentParams(entity, mapping, QuaravelStyleType.Tape, Settings.TapedType);
        CreateTreatmentParams(entity, mapping, QuaravelStyleType.Varnish, Settings.VarnishedType);

        CreateSupplierProducts(entity, mapping);
    }

    /// <summary>
    /// Does nothing unless the mapping holds a parameter for this type and settings configure a
    /// treatment type for it. Otherwise it finds the product's treatment of that type or starts a
    /// new one, sets the parameter and saves only on change. For example, PaintPerimeter 0.42 with
    /// PowdercoatedType set gives Parameter 0.42.
    /// </summary>
    private void CreateTreatmentParams(Product entity, ProductIntegrationSource mapping, QuaravelStyleType type,
        TreatmentTypeLink link)
    {
        if (mapping.TreatmentParameters.ContainsKey(type) && !Equals(link.ID, Guid.Empty))
        {
            var treatment = new Client<ProductTreatment>().Query(Filter<ProductTreatment>.Where(x => x.Product.ID).IsEqualTo(entity.ID).And(x=>x.TreatmentType.ID).IsEqualTo(link.ID), Columns.Local<ProductTreatment>()).ToObjects<ProductTreatment>().FirstOrDefault();
            if (treatment == null)
            {
                treatment = new ProductTreatment();
                treatment.Product.ID = entity.ID;
                treatment.TreatmentType.ID = link.ID;
            }

            treatment.Parameter = mapping.TreatmentParameters[type];
            if (treatment.IsChanged()) Client.Save(treatment, "Updated from QUARAVEL Mapping Window");
        }
    }

    /// <summary>
    /// Needs a supplier mapping whose code equals the mapping's supplier code; without one, nothing
    /// is written.
    /// </summary>
    private void CreateSupplierProducts(Product entity, ProductIntegrationSource mapping)
    {
        SupplierIntegrationSource supplier = SupplierMappings
            ?.FirstOrDefault(x => Equals(x.Code, mapping.Supplier));
        if (supplier != null)
        {
            var products = new List<SupplierProduct>();
            // An extra entry with an empty style code is added only when MillCost is positive and
            // differs from Cost by more than the tolerance. For example, Cost 12.50 and MillCost
            // 10.00 give two entries, while MillCost 12.50 or 0 gives only the styled one.
            if (mapping.MillCost > 0 &&
                !CoreUtils.IsEffectivelyEqual(mapping.MillCost, mapping.Cost, 0.00001F))
            {
                var millcost = CreateSupplierProduct(entity, mapping, supplier, "", mapping.MillCost, false);
                products.Add(millcost);
            }

            // Both lookups match on product, supplier and style, so the mill entry and the styled
            // entry resolve to separate stored records.
            var product = CreateSupplierProduct(entity, mapping, supplier, mapping.Style, mapping.Cost, false);
            products.Add(product);
            // Only new or modified entries are saved, in a single call.
            var changes = products.Where(x => x.IsChanged()).ToArray();
            if (changes.Any()) Client.Save(changes, "Updated from QUARAVEL Mapping Window");
        }
    }

    /// <summary>
    /// Finds the record for this product, supplier and style or starts a new one, then copies the
    /// mapping's code, dimensions, style and price. The save flag is false at every call shown, so
    /// the caller decides when to save.
    /// </summary>
    private SupplierProduct CreateSupplierProduct(Product entity, ProductIntegrationSource mapping,
        SupplierIntegrationSource supplier,
        string stylecode, double cost, bool save)
    {
        // An unmatched style code, including the empty code passed for the mill entry when no
        // style mapping has that code, resolves to Guid.Empty.
        var style = StyleMappings?.FirstOrDefault(x => Equals(x.Code, stylecode));
        var styleid = style?.Entity.ID ?? Guid.Empty;
        // The lookup key is product, supplier and style ID, and the first match is reused and
        // updated.
        var product = new Client<SupplierProduct>()
            .Query(
                Filter<SupplierProduct>.Where(x => x.Product.ID).IsEqualTo(entity.ID).And(x => x.Supplier.ID)
                    .IsEqualTo(supplier.Entity.ID).And(x => x.Style.ID).IsEqualTo(styleid), Columns.Local<SupplierProduct>()).ToObjects<SupplierProduct>().FirstOrDefault();
        if (product == null)
        {
            product = new SupplierProduct();
            product.Product.ID = entity.ID;
            product.Supplier.ID = supplier.Entity.ID;
        }

        // Code and description come from the mapping, not from the product entity.
        product.SupplierCode = mapping.Code ?? "";
        product.SupplierDescription = mapping.Description ?? "";

        // Every dimension field is copied, including ones this category never sets, so an existing
        // record takes all of the mapping's dimension values.
        product.Dimensions.Unit.ID = mapping.Dimensions.Unit.ID;
        product.Dimensions.Height = mapping.Dimensions.Height;
        product.Dimensions.Width = mapping.Dimensions.Width;
        product.Dimensions.Length = mapping.Dimensions.Length;
        product.Dimensions.Quantity = mapping.Dimensions.Quantity;
        product.Dimensions.Weight = mapping.Dimensions.Weight;
        product.Dimensions.Value = mapping.Dimensions.Value;
        product.Dimensions.UnitSize = mapping.Dimensions.UnitSize;

        product.Style.ID = styleid;

        // TradePrice takes the cost argument, so the mill entry gets MillCost and the styled entry
        // gets Cost.
        product.TradePrice = cost;
        if (save && product.IsChanged()) new Client<SupplierProduct>().Save(product, "Updated by Quaravel Mapping Window");

        return product;
    }

    /// <summary>
    /// Handles the grid's create request for a gasket product. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateGasket => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Product, ProductIntegrationSource> args)
        {
            PopulateGasket(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Same steps as PopulateProfile, except that the unit of measure comes from the gasket
    /// setting.
    /// </summary>
    private void PopulateGasket(Product argsEntity, ProductIntegrationSource mapping)
    {
        argsEntity.Code = mapping.Code ?? "";
        argsEntity.Name = mapping.Description ?? "";

        argsEntity.UnitOfMeasure.ID = _settings.GasketUom.ID; ;
        var group = GroupMappings
            ?.FirstOrDefault(x => Equals(x.Code, mapping.Group));
        if (group != null)
        {
            argsEntity.Group.ID = group.Entity.ID;
        }
    }

    /// <summary>
    /// Handles the grid's create request for a component product. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateComponent => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Product, ProductIntegrationSource> args)
        {
            PopulateComponent(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Same steps as PopulateProfile, except that the unit of measure comes from the component
    /// setting.
    /// </summary>
    private void PopulateComponent(Product entity, ProductIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Name = mapping.Description ?? "";

        entity.UnitOfMeasure.ID = _settings.ComponentUom.ID; ;
        var group = GroupMappings
            ?.FirstOrDefault(x => Equals(x.Code, mapping.Group));
        if (group != null)
        {
            entity.Group.ID = group.Entity.ID;
        }
    }

    
    /// <summary>
    /// Handles the grid's create request for a glass product. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateGlass => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Product, ProductIntegrationSource> args)
        {
            PopulateGlass(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );

    /// <summary>
    /// Same steps as PopulateProfile, except that the unit of measure comes from the glass setting.
    /// </summary>
    private void PopulateGlass(Product entity, ProductIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Name = mapping.Description ?? "";

        entity.UnitOfMeasure.ID = _settings.GlassUom.ID; ;
        var group = GroupMappings
            ?.FirstOrDefault(x => Equals(x.Code, mapping.Group));
        if (group != null)
        {
            entity.Group.ID = group.Entity.ID;
        }
    }

    /// <summary>
    /// Handles the grid's create request for a labour activity. Arguments of any other type are
    /// ignored.
    /// </summary>
    public ICommand CreateActivity => new ActionCommand(o =>
    {
        if (o is IntegrationGridCreateEntityArgs<Activity, ActivityIntegrationSource> args)
        {
            PopulateActivity(args.Entity, args.Mapping);
            args.Entity.Problem.Notes = new[] { "Created from BOM Integration Window" };
        }
    }
    );
    
    /// <summary>
    /// Copies the mapping's code and description onto the activity, with null values written as
    /// empty strings.
    /// </summary>
    private void PopulateActivity(Activity entity, ActivityIntegrationSource mapping)
    {
        entity.Code = mapping.Code ?? "";
        entity.Description = mapping.Description ?? "";
    }

    /// <summary>
    /// Reports each incoming discount that has a mapping, passing the mapping's entity link and
    /// discount value; discounts without a mapping are skipped. Nothing is reported when the
    /// section is unchecked or no discounts were assigned, and no check is made that the entity is
    /// linked.
    /// </summary>
    public void GetDiscounts(Action<SupplierDiscountGroupLink, double> discountCallback)
    {
        if (!DiscountsChecked || Discounts == null) return;
        
        foreach (var discount in Discounts)
        {
            // Here == on strings is an ordinal comparison, the same as string.Equals used
            // elsewhere.
            var mapping = DiscountMappings?.FirstOrDefault(x => x.Code == discount.Code);
            if (mapping != null)
            {
                discountCallback?.Invoke(mapping.Entity, mapping.Discount);
            }

        }
    }

    /// <summary>
    /// Forwards the currently assigned item collections to the generic overload.
    /// </summary>
    public void GetParts(Action<ProductLink, ProductStyleLink, IBaseDimensions, double, double> productCallback, Action<ActivityLink, TimeSpan, double> labourCallback)
    {
        GetParts<IQuaravelProfile, IQuaravelGasket, IQuaravelComponent, IQuaravelGlass, IQuaravelLabour>(Profiles, Gaskets, Components, Glass,
            Labour, productCallback, labourCallback);
    }

    
    /// <summary>
    /// Walks each checked category. For products it calls productCallback with the product link,
    /// the style link (null when the finish has no style mapping), dimensions, quantity and total
    /// cost. For labour it calls labourCallback with the activity, duration and total cost. Items
    /// without a mapping are skipped. Profiles and glass take their values from the source item,
    /// while gaskets and components take them from the mapping.
    /// </summary>
    public void GetParts<TProfile,TGasket,TComponent,TGlass,TLabour>(IEnumerable<TProfile> profiles, IEnumerable<TGasket> gaskets, IEnumerable<TComponent> components, 
        IEnumerable<TGlass> glasses, IEnumerable<TLabour> labour, 
        Action<ProductLink, ProductStyleLink, IBaseDimensions, double, double> productCallback, Action<ActivityLink, TimeSpan, double> labourCallback) 
        where TProfile : IQuaravelProfile 
        where TGasket : IQuaravelGasket 
        where TComponent : IQuaravelComponent 
        where TGlass : IQuaravelGlass 
        where TLabour : IQuaravelLabour
    {
        if (ProfilesChecked && profiles != null)
        {
            foreach (var profile in profiles)
            {
                // For example, a profile with Quantity 4 and Cost 25 is reported with quantity 4,
                // total 100, and only Length in its dimensions.
                var mapping = ProfileMappings?.FirstOrDefault(x => x.Code == profile.Code);
                var style = StyleMappings?.FirstOrDefault(x => string.Equals(x.Code, profile.Finish));
                if (mapping != null)
                {
                    productCallback?.Invoke(mapping.Entity, style?.Entity, new RawDimensions()
                        {
                            Length = profile.Length,
                        }, 
                        profile.Quantity, profile.Cost * profile.Quantity);
                }
            }
        }
        
        if (GasketsChecked && gaskets != null)
        {
            foreach (var gasket in gaskets)
            {
                var mapping = GasketMappings?.FirstOrDefault(x => x.Code == gasket.Code);
                var style = StyleMappings?.FirstOrDefault(x => string.Equals(x.Code, gasket.Finish));
                // Conversion is skipped when there is no callback, since the mapping values are
                // read only to build the call.
                if (mapping != null && productCallback != null)
                {
                    // The Length, Quantity and Cost read below come from the mapping after
                    // ConvertDimensions has run on it, not from the raw gasket item.
                    mapping.ConvertDimensions(x => x.Dimensions, x => x.Quantity, x => x.Cost,
                        Client<ProductDimensionUnit>.Provider);
                    productCallback?.Invoke(mapping.Entity, style?.Entity, new RawDimensions()
                        {
                            Length = mapping.Dimensions.Length
                        }, 
                        mapping.Quantity, mapping.Quantity * mapping.Cost);
                }
            }
        }

        if (ComponentsChecked && components != null)
        {
            foreach (var component in components)
            {
                var mapping = ComponentMappings?.FirstOrDefault(x => string.Equals(x.Code, component.Code));
                var style = StyleMappings?.FirstOrDefault(x => string.Equals(x.Code, component.Finish));
                
                if (mapping != null && productCallback != null)
                {
                    mapping.ConvertDimensions(x => x.Dimensions, x => x.Quantity, x => x.Cost,
                        Client<ProductDimensionUnit>.Provider);
                    
                    // Components report the mapping's pack size as the dimension quantity,
                    // alongside the mapping quantity and its cost.
                    productCallback?.Invoke(mapping.Entity, style?.Entity, new RawDimensions()
                        {
                            Quantity = mapping.Dimensions.Quantity
                        }, 
                        mapping.Quantity, mapping.Quantity * mapping.Cost);
                }
            }
        }
        
        if (GlassChecked && glasses != null)
        {
            foreach (var glass in glasses)
            {
                var mapping = GlassMappings?.FirstOrDefault(x => string.Equals(x.Code, glass.Code));
                if (mapping != null)
                {
                    // Glass never passes a style, even though its mapping records a treatment code
                    // as Style.
                    productCallback?.Invoke(mapping.Entity, null, new RawDimensions()
                        {
                            Height = glass.Height, 
                            Width = glass.Width
                        },
                        glass.Quantity, glass.Quantity * glass.Cost);
                }
            }
        }
        
        if (LabourChecked && labour != null)
        {
            foreach (var activity in labour)
            {
                var mapping = LabourMappings?.FirstOrDefault(x => string.Equals(x.Code, activity.Code));
                if (mapping != null)
                {
                    // Quantity is read as hours. For example, 1.5 gives a 1 h 30 min duration, and
                    // with Cost 40 a total of 60.
                    labourCallback?.Invoke(mapping.Entity, TimeSpan.FromHours(activity.Quantity), activity.Quantity * activity.Cost);
                }
            }
        }
    }

    /// <summary>
    /// Re-applies a category's populate logic to entities already linked by mappings. This happens
    /// only when the category is checked, its update type is Enforce, and both items and mappings
    /// are non-empty. Entities are loaded once by their distinct linked IDs. Each item is matched
    /// to its mapping by code and to a loaded entity by ID. Changed entities are saved together at
    /// the end.
    /// </summary>
    private void CheckUpdate<TEntity, TItem, TMapping>(bool isChecked, LogikalUpdateType updateType,
        IEnumerable<TItem> items, IEnumerable<TMapping> mappings, Action<TEntity, TMapping> callback)
        where TEntity : Entity, IRemotable, IPersistent, new()
        where TItem : IIntegrationItem
        where TMapping : class, IBaseIntegrationSource
    {
        // Materialises both sequences once, so the emptiness checks and the per-item lookups below
        // do not enumerate them again.
        var _items = items as TItem[] ?? items?.ToArray();
        var _mappings = mappings as TMapping[] ?? mappings?.ToArray();
        if (isChecked && updateType.Equals(LogikalUpdateType.Enforce)
                      && _items != null && _items.Any() && _mappings != null && _mappings.Any())
        {
            var ids = _mappings?.Select(x => x.Entity.ID)?.Distinct()?.ToArray() ?? System.Array.Empty<Guid>();

            var client = new Client<TEntity>();
            // Local plus required columns are loaded so the callbacks can edit the entities and
            // the batch save can write them back.
            var entities =
                client.Query(Filter<TEntity>.Where(x => x.ID).InList(ids), Columns.Local<TEntity>().Add(Columns.Required<TEntity>()))
                    .ToArray<TEntity>();
            
            
            foreach (var _item in _items)
            {
                // An item code repeated in the source runs the callback more than once on the same
                // entity.
                var _mapping = _mappings?.FirstOrDefault(x => string.Equals(x.Code, _item.Code));
                
                if (_mapping != null)
                {
                    var entity = entities.FirstOrDefault(x => x.ID == _mapping.Entity.ID);
                    if (entity != null)
                        callback(entity, _mapping);
                }
            }

            // Records saved inside the callbacks, such as PopulateProduct's treatments or
            // PopulateGroup's new ancestors, are written immediately; only the entities loaded
            // here are batched.
            var changed = entities.Where(x => x.IsChanged()).ToArray();
            if (changed.Any()) client.Save(changed, "Updated by QUARAVEL Mapping Window");
        }
    }
    
    /// <summary>
    /// Runs the Enforce update for all nine categories in a fixed order: styles, groups, suppliers
    /// and discounts, then the four product categories, then labour. Discount updates also invoke
    /// PopulateDiscountCallback. Each product category also refreshes its treatment and
    /// supplier-product records through PopulateProduct.
    /// </summary>
    public void CheckUpdates()
    {
        CheckUpdate<ProductStyle, IQuaravelStyle, ProductStyleIntegrationSource>(StylesChecked, Settings.UpdateStyles, Styles,
            StyleMappings, PopulateStyle);
        CheckUpdate<ProductGroup, IQuaravelGroup, ProductGroupIntegrationSource>(GroupsChecked, Settings.UpdateGroups, Groups,
            GroupMappings, PopulateGroup);
        CheckUpdate<Supplier, IQuaravelSupplier, SupplierIntegrationSource>(SuppliersChecked, Settings.UpdateSuppliers,
            Suppliers, SupplierMappings, PopulateSupplier);
        CheckUpdate<SupplierDiscountGroup, IQuaravelDiscount, SupplierDiscountGroupIntegrationSource>(DiscountsChecked,
            Settings.UpdateDiscounts, Discounts, DiscountMappings, (entity, mapping) =>
            {
                PopulateDiscountGroup(entity, mapping);
                PopulateDiscount(entity, mapping);
            });
        CheckUpdate<Product, IQuaravelProfile, ProductIntegrationSource>(ProfilesChecked, Settings.UpdateProfiles, Profiles,
            ProfileMappings,
            (entity, mapping) =>
            {
                PopulateProfile(entity, mapping);
                PopulateProduct(entity, mapping);
            });
        CheckUpdate<Product, IQuaravelGasket, ProductIntegrationSource>(GasketsChecked, Settings.UpdateGaskets, Gaskets,
            GasketMappings, (entity, mapping) =>
            {
                PopulateGasket(entity, mapping);
                PopulateProduct(entity, mapping);
            });
        CheckUpdate<Product, IQuaravelComponent, ProductIntegrationSource>(ComponentsChecked, Settings.UpdateComponents, Components,
            ComponentMappings, (entity, mapping) =>
            {
                PopulateComponent(entity, mapping);
                PopulateProduct(entity, mapping);
            });
        CheckUpdate<Product, IQuaravelGlass, ProductIntegrationSource>(GlassChecked, Settings.UpdateGlass, Glass,
            GlassMappings, (entity, mapping) =>
            {
                PopulateGlass(entity, mapping);
                PopulateProduct(entity, mapping);
            });

        CheckUpdate<Activity, IQuaravelLabour, ActivityIntegrationSource>(LabourChecked, Settings.UpdateLabour, Labour,
            LabourMappings, PopulateActivity);
    }
}
