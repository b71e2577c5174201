/*
 * Shows a master view and a detail view in a templated control, switching among Master-only,
 * Detail-only and Combined layouts. Dependency properties hold the content, captions, view and
 * sizes. Changes reach ConfigureScreen through property-changed callbacks or the CLR setters, and
 * it rewrites column widths, row heights, captions and button visibility on the template parts.
 * CheckParts finds those parts by PART_ name and wires the step buttons to LeftClick and
 * RightClick and both splitters to a handler that reads back the dragged sizes. Steps and drags
 * both end in Changed, which reports View, AnchorWidth and DetailHeight through OnChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Syncfusion.Windows.Controls.Input;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// ConfigureScreen indexes PART_Grid's columns 0 to 4 and row 0, and PART_DetailGrid's rows 0
    /// to 2, directly, so the template must supply at least that many; an index error is caught and
    /// logged rather than thrown.
    /// </summary>
    public class DynamicSplitPanel : Control
    {
        /// <summary>
        /// The default allows all three views. IsViewAllowed tests the value as a set of flags, so
        /// removing Combined makes the step buttons jump straight between Master and Detail.
        /// </summary>
        public static readonly DependencyProperty AllowableViewsProperty = DependencyProperty.Register(
            "AllowableViews",
            typeof(DynamicSplitPanelView),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(DynamicSplitPanelView.Master | DynamicSplitPanelView.Detail | DynamicSplitPanelView.Combined)
        );
        
        /// <summary>
        /// Defaults to Detail. The callback reruns ConfigureScreen on each change, so setting View
        /// through its wrapper configures the screen twice: once from the callback and once from
        /// the setter.
        /// </summary>
        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
            "View",
            typeof(DynamicSplitPanelView),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(DynamicSplitPanelView.Detail, OnLayoutPropertyChanged)
        );

        /// <summary>
        /// Has no change callback. Only the Anchor wrapper setter reruns ConfigureScreen; a binding
        /// or a direct SetValue stores the value without a new layout.
        /// </summary>
        public static readonly DependencyProperty AnchorProperty = DependencyProperty.Register(
            "Anchor",
            typeof(DynamicSplitPanelAnchor),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(DynamicSplitPanelAnchor.Master)
            );

        /// <summary>
        /// Pixel width of the anchored column in Combined view, 300 by default.
        /// Splitter_PreviewMouseUp writes the dragged width back here.
        /// </summary>
        public static readonly DependencyProperty AnchorWidthProperty = DependencyProperty.Register(
            "AnchorWidth",
            typeof(double),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(300.0)
            );
        
        public static readonly DependencyProperty MasterCaptionProperty = DependencyProperty.Register(
            "MasterCaption",
            typeof(string),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null, OnLayoutPropertyChanged)
        );

        public static readonly DependencyProperty DetailCaptionProperty = DependencyProperty.Register(
            "DetailCaption",
            typeof(string),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null, OnLayoutPropertyChanged)
        );

        /// <summary>
        /// A null Header collapses row 0 of PART_Grid to 0 px; otherwise the row sizes to its
        /// content.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header",
            typeof(FrameworkElement),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null, OnLayoutPropertyChanged)
        );

        /// <summary>
        /// A null Master sets PART_Grid columns 0, 1 and 2 to 0 px, whatever the View.
        /// </summary>
        public static readonly DependencyProperty MasterProperty = DependencyProperty.Register(
            "Master",
            typeof(FrameworkElement),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null, OnLayoutPropertyChanged)
        );

        /// <summary>
        /// Has no change callback. ConfigureScreen reads it to put PART_DetailGrid in row 1 when it
        /// is set, or to span rows 0 and 1 when it is null.
        /// </summary>
        public static readonly DependencyProperty DetailHeaderProperty = DependencyProperty.Register(
            "DetailHeader",
            typeof(FrameworkElement),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null)
        );

        public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
            "Detail",
            typeof(FrameworkElement),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null)
        );

        /// <summary>
        /// Pixel height of the Detail row, used only while SecondaryDetail is set. It defaults to
        /// 200 and is rewritten by Splitter_PreviewMouseUp.
        /// </summary>
        public static readonly DependencyProperty DetailHeightProperty = DependencyProperty.Register(
            "DetailHeight",
            typeof(double),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(200.0)
        );

        /// <summary>
        /// Null hides the secondary rows and disables PART_DetailSplitter. Non-null splits
        /// PART_DetailGrid into a fixed row, an auto row and a star row.
        /// </summary>
        public static readonly DependencyProperty SecondaryDetailProperty = DependencyProperty.Register(
            "SecondaryDetail",
            typeof(FrameworkElement),
            typeof(DynamicSplitPanel),
            new UIPropertyMetadata(null, OnLayoutPropertyChanged)
        );

        
        /// <summary>
        /// Template parts resolved by CheckParts. Each stays null until the template is applied, or
        /// for good if the template lacks that part; once found, it is kept.
        /// </summary>
        private Button CombinedLeft;
        private Button CombinedRight;
        private Grid DetailGrid;
        private Label DetailsHeader;
        private Button DetailsOnly;
        private SfGridSplitter DetailSplitter;
        private Grid Grid;
        private Label MasterHeader;
        private Button MasterOnly;
        private SfGridSplitter Splitter;

        /// <summary>
        /// Keys the default style to this type, so WPF takes the theme style, and the template
        /// holding the PART_ elements, for this control.
        /// </summary>
        static DynamicSplitPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DynamicSplitPanel), new FrameworkPropertyMetadata(typeof(DynamicSplitPanel)));
        }

        /// <summary>
        /// WPF calls this only when the stored value actually changes, so reassigning the same
        /// content causes no new layout.
        /// </summary>
        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DynamicSplitPanel)d).ConfigureScreen();
        }

#region Properties

        /// <summary>
        /// Which views are allowable?
        /// </summary>
        /// <remarks>
        /// <para>Allows you to restrict which view modes can be visited.</para>
        /// </remarks>
        public DynamicSplitPanelView AllowableViews
        {
            get
            {
                return (DynamicSplitPanelView)GetValue(AllowableViewsProperty);
            }
            set
            {
                SetValue(AllowableViewsProperty, value);
                // AllowableViews has no change callback, so this call is its only relayout, and it
                // happens only when the value is set through this property.
                ConfigureScreen();
            }
        }

        /// <summary>
        /// Returns true as soon as one argument has all its bits in AllowableViews, and false when
        /// called with no arguments. With AllowableViews = Master | Detail, IsViewAllowed(Combined)
        /// is false and IsViewAllowed(Combined, Master) is true.
        /// </summary>
        private Boolean IsViewAllowed(params DynamicSplitPanelView[] views)
        {
            foreach (DynamicSplitPanelView view in views)
                if ((AllowableViews & view) == view)
                    return true;
            return false;                
        }

        /// <summary>
        /// The view to display. One of Master/Detail/Combined
        /// </summary>
        public DynamicSplitPanelView View
        {
            get
            {
                return (DynamicSplitPanelView)GetValue(ViewProperty);
            }
            set
            {
                SetValue(ViewProperty, value);
                ConfigureScreen();
            }
        }

        /// <summary>
        /// When in Combined View, which panel is anchored - the left or the right?
        /// </summary>
        public DynamicSplitPanelAnchor Anchor
        {
            get
            {
                return (DynamicSplitPanelAnchor)GetValue(AnchorProperty);
            }
            set
            {
                SetValue(AnchorProperty, value);
                ConfigureScreen();
            }
        }

        /// <summary>
        /// When in combined view, what is the width of the anchor panel
        /// </summary>
        public Double AnchorWidth
        {
            get
            {
                return (double)GetValue(AnchorWidthProperty);
            }
            set
            {
                SetValue(AnchorWidthProperty, value);
                // Splitter_PreviewMouseUp sets AnchorWidth with SetValue, which skips this call.
                ConfigureScreen();
            }
        }

        /// <summary>
        /// Caption displayed on the left hand panel
        /// </summary>
        public string MasterCaption
        {
            get
            {
                return (string)GetValue(MasterCaptionProperty);
            }
            set
            {
                SetValue(MasterCaptionProperty, value);
            }
        }

        /// <summary>
        /// Caption displayed on the right hand panel
        /// </summary>
        public string DetailCaption
        {
            get
            {
                return (string)GetValue(DetailCaptionProperty);
            }
            set
            {
                SetValue(DetailCaptionProperty, value);
            }
        }

        /// <summary>
        /// Content of the panel header
        /// </summary>
        public FrameworkElement Header
        {
            get
            {
                return (FrameworkElement)GetValue(HeaderProperty);
            }
            set
            {
                SetValue(HeaderProperty, value);
            }
        }

        /// <summary>
        /// Control to display on the left-hand panel
        /// </summary>
        public FrameworkElement Master
        {
            get
            {
                return (FrameworkElement)GetValue(MasterProperty);
            }
            set
            {
                SetValue(MasterProperty, value);
            }
        }

        /// <summary>
        /// Control to display above the detail panel
        /// </summary>
        public FrameworkElement DetailHeader
        {
            get
            {
                return (FrameworkElement)GetValue(DetailHeaderProperty);
            }
            set
            {
                SetValue(DetailHeaderProperty, value);
            }
        }

        /// <summary>
        /// Control to display in the detail panel, above the SecondaryDetail
        /// </summary>
        public FrameworkElement Detail
        {
            get
            {
                return (FrameworkElement)GetValue(DetailProperty);
            }
            set
            {
                SetValue(DetailProperty, value);
            }
        }

        /// <summary>
        /// How much of the Detail panel should be dedicated to Detail?
        /// </summary>
        public Double DetailHeight
        {
            get
            {
                return (double)GetValue(DetailHeightProperty);
            }
            set
            {
                SetValue(DetailHeightProperty, value);
                ConfigureScreen();
            }
        }

        /// <summary>
        /// Control to display in the detail panel, below the Detail
        /// </summary>
        public FrameworkElement SecondaryDetail
        {
            get
            {
                return (FrameworkElement)GetValue(SecondaryDetailProperty);
            }
            set
            {
                SetValue(SecondaryDetailProperty, value);
            }
        }
#endregion


        /// <summary>
        /// Steps one view toward Master: Detail to Combined (to Master when Combined is not
        /// allowed), Combined to Master; from Master the view is unchanged but OnChanged still fires.
        /// </summary>
        private void RightClick(object sender, RoutedEventArgs e)
        {
            if (View == DynamicSplitPanelView.Detail)
                View = IsViewAllowed(DynamicSplitPanelView.Combined) ? DynamicSplitPanelView.Combined : DynamicSplitPanelView.Master;
            else if (View == DynamicSplitPanelView.Combined)
                View = DynamicSplitPanelView.Master;
            // The View setter has already laid out the screen, so OnChanged receives the new view.
            Changed();
        }

        /// <summary>
        /// Steps one view toward Detail: Master to Combined (to Detail when Combined is not
        /// allowed), Combined to Detail; from Detail nothing changes but OnChanged still fires.
        /// </summary>
        private void LeftClick(object sender, RoutedEventArgs e)
        {
            if (View == DynamicSplitPanelView.Master)
                View = IsViewAllowed(DynamicSplitPanelView.Combined) ? DynamicSplitPanelView.Combined : DynamicSplitPanelView.Detail;
            else if (View == DynamicSplitPanelView.Combined)
                View = DynamicSplitPanelView.Detail;
            Changed();
        }

        /// <summary>
        /// Is the Master Panel Visible?
        /// </summary>
        /// <returns><c>true</c> if the Master panel is visible in the current View mode</returns>
        public Boolean IsMasterVisible()
        {
            // Looks only at View, so it returns true in Master or Combined view even when Master
            // is null and its column is 0 px.
            return View == DynamicSplitPanelView.Master || View == DynamicSplitPanelView.Combined;
        }

        /// <summary>
        /// Is the Detail Panel visible?
        /// </summary>
        /// <returns><c>true</c> if the Detail panel is visible in the current view mode</returns>
        public Boolean IsDetailVisible()
        {
            return View == DynamicSplitPanelView.Detail || View == DynamicSplitPanelView.Combined;
        }

        /// <summary>
        /// Recomputes the whole layout from the current property values, so repeated calls give the
        /// same result. It resolves parts first because property changes can arrive before
        /// OnApplyTemplate; parts still missing are skipped.
        /// </summary>
        private void ConfigureScreen()
        {
            CheckParts();
            try
            {
                if (MasterHeader != null)
                    MasterHeader.Content = MasterCaption;
                if (DetailsHeader != null)
                    DetailsHeader.Content = DetailCaption;
                if (CombinedLeft != null)
                    CombinedLeft.Visibility = View == DynamicSplitPanelView.Combined && AllowableViews.HasFlag(DynamicSplitPanelView.Master) ? Visibility.Visible : Visibility.Collapsed;
                if (CombinedRight != null)
                    CombinedRight.Visibility = View == DynamicSplitPanelView.Combined && AllowableViews.HasFlag(DynamicSplitPanelView.Detail) ? Visibility.Visible : Visibility.Collapsed;
                if (Grid != null)
                {
                    // Column 0 fits its content only in Detail view, with a Master present and
                    // Combined or Master allowed, which is when a step toward Master is possible;
                    // otherwise it is 0 px.
                    Grid.ColumnDefinitions[0].Width = View == DynamicSplitPanelView.Detail && Master != null && IsViewAllowed(DynamicSplitPanelView.Combined, DynamicSplitPanelView.Master) ? new GridLength(1, GridUnitType.Auto) : new GridLength(0, GridUnitType.Pixel);
                    ColumnDefinition column = Grid.ColumnDefinitions[1];
                    // Combined and any other View use the default branch. In Combined view with
                    // AnchorWidth 300, Anchor Master gives column 1 300 px and column 3 the rest;
                    // Anchor Detail swaps them.
                    if (Master == null)
                        column.Width = new GridLength(0, GridUnitType.Pixel);
                    else
                        switch (View)
                        {
                            case DynamicSplitPanelView.Master:
                                column.Width = new GridLength(1, GridUnitType.Star);
                                break;
                            case DynamicSplitPanelView.Detail:
                                column.Width = new GridLength(0, GridUnitType.Pixel);
                                break;
                            default:
                                column.Width = Anchor == DynamicSplitPanelAnchor.Master ? new GridLength(AnchorWidth, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Star);
                                break;
                        }
                    // Column 2 fits its content only in Combined view with a Master present.
                    Grid.ColumnDefinitions[2].Width = View == DynamicSplitPanelView.Combined && Master != null ? new GridLength(1, GridUnitType.Auto) : new GridLength(0, GridUnitType.Pixel);
                    column = Grid.ColumnDefinitions[3];
                    // With Master null in Master view, both column 1 and column 3 end up at 0 px.
                    switch (View)
                    {
                        case DynamicSplitPanelView.Master:
                            column.Width = new GridLength(0, GridUnitType.Pixel);
                            break;
                        case DynamicSplitPanelView.Detail:
                            column.Width = new GridLength(1, GridUnitType.Star);
                            break;
                        default:
                            column.Width = Anchor == DynamicSplitPanelAnchor.Detail ? new GridLength(AnchorWidth, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Star);
                            break;
                    }
                    // Mirrors column 0: it fits its content only in Master view when Combined or
                    // Detail is allowed.
                    Grid.ColumnDefinitions[4].Width = View == DynamicSplitPanelView.Master && IsViewAllowed(DynamicSplitPanelView.Combined, DynamicSplitPanelView.Detail) ? new GridLength(1, GridUnitType.Auto) : new GridLength(0, GridUnitType.Pixel);
                    Grid.RowDefinitions[0].Height = Header == null ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Auto);
                }
                if (DetailGrid != null)
                {
                    DetailGrid.SetValue(Grid.RowProperty, DetailHeader != null ? 1 : 0);
                    DetailGrid.SetValue(Grid.RowSpanProperty, DetailHeader == null ? 2 : 1);
                    // Example with SecondaryDetail set and DetailHeight 200: row 0 is 200 px, row
                    // 1 fits its content and row 2 takes the rest. Without SecondaryDetail, row 0
                    // takes all the space.
                    DetailGrid.RowDefinitions[0].Height = SecondaryDetail == null ? new GridLength(1, GridUnitType.Star) : new GridLength(DetailHeight, GridUnitType.Pixel);
                    DetailGrid.RowDefinitions[1].Height = SecondaryDetail == null ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Auto);
                    DetailGrid.RowDefinitions[2].Height = SecondaryDetail == null ? new GridLength(0, GridUnitType.Pixel) : new GridLength(1, GridUnitType.Star);
                    DetailSplitter.IsEnabled = SecondaryDetail != null;
                }
                // CombinedRight runs RightClick, which steps toward Master, so it shows in
                // Combined view only when Master is allowed; CombinedLeft steps toward Detail and
                // so needs Detail allowed.
                if (CombinedRight != null)
                    CombinedRight.Visibility = View == DynamicSplitPanelView.Combined && IsViewAllowed(DynamicSplitPanelView.Master) ? Visibility.Visible : Visibility.Collapsed;
                if (CombinedLeft != null)
                    CombinedLeft.Visibility = View == DynamicSplitPanelView.Combined && IsViewAllowed(DynamicSplitPanelView.Detail) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch(Exception ex)
            {
                // Logged and swallowed, so no exception leaves ConfigureScreen.
                Core.Logger.Send(Core.LogType.Error,"",$"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Both splitters share this handler. After any drag it copies the actual width of the
        /// anchored column (1 for Master, 3 for Detail) into AnchorWidth, whatever the View, and
        /// the Detail row height into DetailHeight, or 0 without SecondaryDetail. SetValue bypasses
        /// the wrappers, so no ConfigureScreen follows and the dragged sizes stay in place.
        /// </summary>
        private void Splitter_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Anchor == DynamicSplitPanelAnchor.Master)
                SetValue(AnchorWidthProperty, Grid.ColumnDefinitions[1].ActualWidth);
            else
                SetValue(AnchorWidthProperty, Grid.ColumnDefinitions[3].ActualWidth);
            SetValue(DetailHeightProperty, SecondaryDetail == null ? 0 : DetailGrid.RowDefinitions[0].ActualHeight);
            Changed();
        }

        /// <summary>
        /// When OnChanged has no subscribers, the null-conditional call skips building the settings
        /// object.
        /// </summary>
        private void Changed()
        {
            OnChanged?.Invoke(this, new DynamicSplitPanelSettings()
            {
                View = View,
                AnchorWidth = AnchorWidth,
                DetailHeight = DetailHeight
            });
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            CheckParts();
            ConfigureScreen();
        }

        /// <summary>
        /// Looks up only the parts whose field is still null, so repeated calls attach each handler
        /// once. DetailsOnly and CombinedRight step toward Master; CombinedLeft and MasterOnly step
        /// toward Detail. Lookup errors are logged and swallowed.
        /// </summary>
        private void CheckParts()
        {
            try
            {
                if(Grid == null)
                    Grid = GetTemplateChild("PART_Grid") as Grid;
                if(DetailGrid == null)
                    DetailGrid = GetTemplateChild("PART_DetailGrid") as Grid;
                if (MasterHeader == null)
                    MasterHeader = GetTemplateChild("PART_MasterHeader") as Label;
                if (DetailsHeader == null)
                    DetailsHeader = GetTemplateChild("PART_DetailHeader") as Label;
                if (Splitter == null)
                {
                    Splitter = GetTemplateChild("PART_Splitter") as SfGridSplitter;
                    if (Splitter != null)
                    {
                        Splitter.PreviewMouseUp += Splitter_PreviewMouseUp;
                        Splitter.TargetUpdated += Splitter_TargetUpdated;
                    }
                }
                if (DetailSplitter == null)
                {
                    DetailSplitter = GetTemplateChild("PART_DetailSplitter") as SfGridSplitter;
                    if (DetailSplitter != null)
                        DetailSplitter.PreviewMouseUp += Splitter_PreviewMouseUp;
                }
                if (DetailsOnly == null)
                {
                    DetailsOnly = GetTemplateChild("PART_DetailsOnly") as Button;
                    if (DetailsOnly != null)
                        DetailsOnly.Click += RightClick;
                }
                if (CombinedRight == null)
                {
                    CombinedRight = GetTemplateChild("PART_CombinedRight") as Button;
                    if (CombinedRight != null)
                        CombinedRight.Click += RightClick;
                }
                if (CombinedLeft == null)
                {
                    CombinedLeft = GetTemplateChild("PART_CombinedLeft") as Button;
                    if (CombinedLeft != null)
                        CombinedLeft.Click += LeftClick;
                }
                if (MasterOnly == null)
                {
                    MasterOnly = GetTemplateChild("PART_MasterOnly") as Button;
                    if (MasterOnly != null)
                        MasterOnly.Click += LeftClick;
                }
            }
            catch (Exception ex)
            {
                Core.Logger.Send(Core.LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private void Splitter_TargetUpdated(object sender, DataTransferEventArgs e)
        {
        }

        
        public event DynamicSplitPanelChanged OnChanged;
        
    }
}
