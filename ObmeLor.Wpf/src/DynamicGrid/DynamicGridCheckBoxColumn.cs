/*
 * Shows a boolean property as an image in Syncfusion grid and tree grid template columns. Display
 * cells bind one image's source to the mapped property through BoolToImageConverter. Edit cells
 * stack a ticked and an unticked image inside a white border, both with visibility bound two-way
 * to the same property, and a click or Space press on the border flips which one shows. Each
 * Configure overload installs both templates using its own mapping name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace ObmeLor.DynamicGrid;

    public class DynamicGridCheckBoxColumn : DynamicGridEditorColumn<CheckBoxEditor, GridTemplateColumn, TreeGridTemplateColumn>
    {

        private readonly ImageSource ticked = Lucide.check;
        private readonly ImageSource unticked = Lucide.circle;

        public DynamicGridCheckBoxColumn(DynamicGridColumn definition) : base(definition)
        {
        }
        
        private DataTemplate CreateCellTemplate(string mapping)
        {
            return TemplateGenerator.CreateDataTemplate(() =>
            {
                var image = new Image()
                {
                    Margin = new Thickness(4),
                    MaxHeight = 21,
                    MaxWidth = 21
                };
                image.SetBinding(Image.SourceProperty, new Binding()
                {
                    Path = new PropertyPath(mapping),
                    Converter = new BoolToImageConverter()
                });
                return image;
            });
        }
        
        private DataTemplate CreateEditTemplate(string mapping)
        {
            return TemplateGenerator.CreateDataTemplate(() =>
            {
                var panel = new DockPanel();
                // Ticked goes first and unticked last, the order ToggleImages depends on; the
                // swapped true and false visibilities leave exactly one of the pair visible for a
                // true or false value.
                panel.Children.Add(CreateImage(mapping, ticked, Visibility.Visible, Visibility.Collapsed, BindingMode.TwoWay));
                panel.Children.Add(CreateImage(mapping, unticked, Visibility.Collapsed, Visibility.Visible, BindingMode.TwoWay));
                // The white background makes the whole border area hit-testable, so clicks around
                // or between the images still reach the handlers below.
                var border = new Border()
                {
                    Background = new SolidColorBrush(Colors.White),
                    Child = panel
                };
                // PreviewMouseDown tunnels, so the border sees the press before either image, and
                // marking it handled stops it reaching handlers that ignore handled events.
                border.PreviewMouseDown += (sender, args) =>
                {
                    if(sender is Border border)
                    {
                        if (border.Child is DockPanel panel)
                        {
                            ToggleImages(panel);
                        }
                    }

                    args.Handled = true;
                };
                // Only Space toggles, but every key is marked handled, so no key release continues
                // to handlers above the border.
                border.KeyUp += (sender, args) =>
                {
                    if(args.Key == Key.Space)
                    {
                        if (sender is Border border)
                        {
                            if (border.Child is DockPanel panel)
                            {
                                ToggleImages(panel);
                            }
                        }
                    }
                    args.Handled = true;
                };
                
                return border;
            });
        }

        protected override void Configure(GridTemplateColumn column, CheckBoxEditor editor)
        {
            column.CellTemplate = CreateCellTemplate(MappingName);
            column.EditTemplate = CreateEditTemplate(MappingName);
            // With SetCellBoundValue off, the templates' data context is the row record rather
            // than a wrapper around the cell value, which lets the bindings use the mapping name
            // as a plain path.
            column.SetCellBoundValue = false;
        }

        protected override void Configure(TreeGridTemplateColumn column, CheckBoxEditor editor)
        {
            column.CellTemplate = CreateCellTemplate(TreeMappingName);
            column.EditTemplate = CreateEditTemplate(TreeMappingName);
            column.SetCellBoundValue = false;
        }

        private static void ToggleImages(DockPanel d)
        {
            // Relies on the ticked image being added first and the unticked one last. Both are set
            // from the ticked image's state before the flip, since the unticked one may already
            // have followed the shared binding.
            var ticked = d.Children.OfType<Image>().First();
            var unticked = d.Children.OfType<Image>().Last();
            var wasTicked = ticked.Visibility == Visibility.Visible;
            ticked.Visibility = wasTicked ? Visibility.Collapsed : Visibility.Visible;
            unticked.Visibility = wasTicked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one half of the edit pair: a fixed icon docked at the top whose visibility is
        /// truevalue when the mapped boolean is true and falsevalue when it is false. In TwoWay
        /// mode, a visibility set on the image is passed back through the converter to the
        /// property.
        /// </summary>
        private Image CreateImage(string mapping, ImageSource source,
            Visibility truevalue, Visibility falsevalue, BindingMode mode)
        {
            var img = new Image()
            {
                Source = source,
                Margin = new Thickness(4)
            };
            img.SetValue(DockPanel.DockProperty, Dock.Top);
            img.SetBinding(Image.VisibilityProperty, new Binding()
            {
                Path = new PropertyPath(mapping),
                Converter = new ObmeLor.WPF.BooleanToVisibilityConverter()
                {
                    TrueValue = truevalue,
                    FalseValue = falsevalue,
                },
                Mode = mode,
            });
            
            // Flips between the two visibilities given to this image, e.g. Visible becomes
            // Collapsed for the ticked image.
            img.PreviewMouseDown += (sender, args) =>
            {
                if(sender is Image image)
                {
                    image.Visibility = image.Visibility == truevalue ? falsevalue : truevalue;
                }
                args.Handled = true;
            };
            
            img.KeyUp += (sender, args) =>
            {
                if(args.Key == Key.Space)
                {
                    if (sender is Image image)
                    {
                        image.Visibility = image.Visibility == truevalue ? falsevalue : truevalue;
                    }
                }
                args.Handled = true;
            };

            return img;
        }
        
        public override bool Filtered => false;
        public override bool VariableWidth => false;
    }
