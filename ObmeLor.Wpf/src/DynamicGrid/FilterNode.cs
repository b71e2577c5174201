/*
 * Edits one Filter<T> as a row of controls: property picker, operator picker, an optional constant
 * drop-down, an optional custom value editor and a value editor chosen by operator and property
 * type, with nested And and Or grids below. Choosing a property rebuilds the operator, constant,
 * value and custom value controls; choosing an operator rebuilds the constant and value controls.
 * Each rebuild carries the previous selection or value forward where it can.
 * CheckValueVisibilities shows a single value source: a selected constant first, then a custom
 * value, then the plain editor. GetFilter reads the controls back into a new Filter<T>, recursing
 * through the child grids.
 */
using ObmeLor.Core;

using System.Diagnostics.CodeAnalysis;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public class FilterNode<T> : BaseFilterNode
    {

        #region Controls

        private Button ClearButton;
       
        private Button LabelButton;
        
        private PropertyNode<T> Property;
        
        private OperatorNode Operator;
        
        private ValueNode Value;
        
        private Border ValuePlaceHolder;
        
        private ConstantNode Constant;
        
        private ICustomValueNode? CustomValue;
        
        private Button AndButton;
        
        private Button OrButton;
        
        /// <summary>
        /// Child grids for nested conditions: Ands sits in row 1 and Ors in row 2, both beneath
        /// this filter's own row.
        /// </summary>
        private FilterNodeGrid<T> Ands, Ors;

        #endregion
        
        /// <summary>
        /// Passed on to the child grids, sub-query editors and the custom value factory;
        /// FilterEditorConfiguration.Default() is used when the caller passes none.
        /// </summary>
        private readonly FilterEditorConfiguration Configuration;

        public delegate void RemoveEventHandler();

        public event RemoveEventHandler? Remove;

        private FilterNodeType filterType;

        public FilterNode(Filter<T> filter, FilterNodeType filterType = FilterNodeType.ROOT, FilterEditorConfiguration? configuration = null)
        {
            
            Configuration = configuration ?? FilterEditorConfiguration.Default();

            // Nine columns, one for each control in row 0; only the value column is star-sized, so
            // it takes whatever width the auto-sized controls leave over.
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Remove button
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Label
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Property
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Operator
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Constant
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Custom Value
            ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)}); // Value
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // And button
            ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto}); // Or button
            
            // Row 0 holds this filter's controls, and rows 1 and 2 hold the nested And and Or
            // grids.
            RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto});  // Filter Row
            RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto});  // And Row
            RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto});  // Or Row

            ClearButton = new Button()
                {Content = "-", Width = 20, Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(5)};
            // A nested node's minus button asks the owning grid to drop it through Remove, and its
            // label names the link; other non-root types keep the "-" label. The root has no
            // label, so LabelButton stays null, and its minus button resets the content instead.
            if (filterType != FilterNodeType.ROOT)
            {
                ClearButton.Click += (s, e) => { Remove?.Invoke(); };
                LabelButton = new Button()
                    {Content = "-", Width = 50, Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(5)};

                if (filterType == FilterNodeType.AND)
                    LabelButton.Content = "And";
                else if (filterType == FilterNodeType.OR)
                    LabelButton.Content = "Or";
            }
            else
            {
                ClearButton.Click += ClearButton_Click;
            }

            this.filterType = filterType;

            Property = new PropertyNode<T>(filter.Property) { Margin = new Thickness(0, 0, 5, 0) };
            // The list of operators depends on the selected property; when no property is selected
            // the operator node starts collapsed.
            Operator = CreateOperatorNode(Property.SelectedProperty, filter.Operator, filter.IsNot);
            ValuePlaceHolder = CreateValuePlaceHolder();

            // After this, Value is never null: a missing property, an operator with no editor such
            // as All or None, or an unsupported type all fall back to EmptyValueNode.
            var valuenode = (Property.SelectedProperty != null ? CreateValueNode(Property.SelectedProperty, filter.Operator) : null) ?? new EmptyValueNode();

            // Constant and CustomValue are still unset at this point, so the visibility check
            // inside SetValueNode shows the plain editor; the later check repeats it once both
            // exist.
            SetValueNode(valuenode, filter.Value);
            
            // The stored value preselects the drop-down only when it is a FilterConstant; any
            // other value gives null here and stays with the plain editor.
            Constant = CreateConstantNode(Property.SelectedProperty, filter.Operator, filter.Value as FilterConstant?);
            
            CustomValue = CreateCustomValueNode(Property.SelectedProperty, filter.Operator, filter.Value as CustomFilterValue);
            
            CheckValueVisibilities();
            
            // Each existing child filter becomes its own FilterNode inside these grids, so the
            // whole filter tree is built recursively from here.
            Ands = new FilterNodeGrid<T>(filter.Ands, FilterNodeType.AND, Configuration) { Margin = new Thickness(0, 0, 0, 0) };
            Ors = new FilterNodeGrid<T>(filter.Ors, FilterNodeType.OR, Configuration);
           
            AndButton = new Button()
                {Content = "And", Width = 40, Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(5)};
            OrButton = new Button()
                {Content = "Or", Width = 40, Margin = new Thickness(0), Padding = new Thickness(5)};
            AndButton.Click += AndButton_Click;
            OrButton.Click += OrButton_Click;

            Property.PropertyChanged += Property_PropertyChanged;

            // Constant and CustomValue may be null, which leaves columns 4 and 5 empty; because
            // those columns are auto-sized, they then take no width.
            Add(ClearButton, 0, 0);
            if (LabelButton != null)
                Add(LabelButton, 0, 1);
            Add(Property, 0, 2);
            Add(Operator, 0, 3);
            if (Constant != null)
                Add(Constant, 0, 4);
            if (CustomValue != null)
                Add(CustomValue.FrameworkElement, 0, 5);

            // The placeholder shares column 6 with the value editor that SetValueNode already put
            // there; the visibility check shows only one of the two.
            Add(ValuePlaceHolder, 0, 6);

            Add(AndButton, 0, 7);
            Add(OrButton, 0, 8);

            // Starting at column 1 with a span of 8 covers columns 1 to 8, so the child grids are
            // indented by the width of the minus button column.
            Add(Ands, 0 + 1, 1, 8);
            Add(Ors, 0 + 2, 1, 8);
        }

        /// <summary>
        /// Resets the root node by clearing the property and operator selections and dropping every
        /// nested And and Or node; the value, constant and custom value controls are not touched
        /// directly here.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Property.Clear();
            Operator.Clear();
            Ands.Clear();
            Ors.Clear();
        }

        /// <summary>
        /// Adds an empty child filter, so the new node starts with no property selected.
        /// </summary>
        private void AndButton_Click(object sender, RoutedEventArgs e)
        {
            Ands.AddFilter(new Filter<T>());
        }

        private void OrButton_Click(object sender, RoutedEventArgs e)
        {
            Ors.AddFilter(new Filter<T>());
        }

        /// <summary>
        /// Builds a new Filter&lt;T&gt; from the current state of the controls on each call. All
        /// and None ignore the property and the nested filters, and negation swaps them: Not All
        /// gives None() and Not None gives All().
        /// </summary>
        public override Filter<T> GetFilter()
        {
            
            var filteroperator = Operator.SelectedOperator;
            var isNot = Operator.IsNot;
            
            if (filteroperator == FilterEditorOperator.All)
            {
                if (!isNot)
                    return new Filter<T>().All();
                return new Filter<T>().None();
            }

            if (Operator.SelectedOperator == FilterEditorOperator.None)
            {
                if (!isNot)
                    return new Filter<T>().None();
                return new Filter<T>().All();
            }
            // With no property selected, no filter is produced, and the owning grid's GetFilters
            // leaves such nodes out.
            if (Property.SelectedProperty == null) return null;

            // When the conversion gives null, the result carries only the property and the nested
            // filters, with no operator, value or negation.
            var op = FilterEditorOperators.Convert(filteroperator);

            var ret = new Filter<T>();
            ret.Property = Property.SelectedProperty;
            if (op != null)
            {
                ret.Operator = op.Value;
                // The order of precedence matches CheckValueVisibilities: a selected constant
                // first, then a non-null custom value, then the value from the plain editor.
                ret.Value = (object?)Constant?.SelectedConstant ?? CustomValue?.Value ?? Value.Value;
                ret.IsNot = isNot;
            }
            foreach (var and in Ands.GetFilters())
                ret.Ands.Add(and);
            foreach (var or in Ors.GetFilters())
                ret.Ors.Add(or);
            return ret;
        }

        #region Events

        /// <summary>
        /// Shown in the value cell whenever the value editor is collapsed, so the star-sized column
        /// still draws a visible box.
        /// </summary>
        private Border CreateValuePlaceHolder() =>
            new()
            {
                BorderThickness = new Thickness(0.75),
                BorderBrush = Brushes.Gray,
                Background = Brushes.WhiteSmoke,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 5, 0)
            };

        /// <summary>
        /// Maps a property type to the editor type for a single value. The checks run in this
        /// order, so bool, string and Guid match before the ordinal test, and an enum reaches its
        /// check only after CoreUtils.IsOrdinal has turned it down. Any type that matches none of
        /// them gives null, which callers turn into EmptyValueNode.
        /// </summary>
        private static Type? ValueNodeType(Type propertyType)
        {
            if (propertyType == typeof(bool))
                return typeof(BooleanValueNode);
            if (propertyType == typeof(string))
                return typeof(StringValueNode);
            if (propertyType == typeof(Guid))
                return typeof(GuidValueNode);
            if (CoreUtils.IsOrdinal(propertyType))
                return typeof(IntegerValueNode);
            if (propertyType == typeof(double))
                return typeof(DoubleValueNode);

            if (propertyType == typeof(DateTime))
                return typeof(DateTimeValueNode);
            if (propertyType == typeof(TimeSpan))
                return typeof(TimeSpanValueNode);
            if (propertyType.GetTypeInfo().IsEnum)
                return typeof(EnumValueNode<>).MakeGenericType(new[]{propertyType});

            return null;
        }

        private ValueNode? CreateValueNode(IProperty propertyType, Operator op) => CreateValueNode(propertyType, FilterEditorOperators.Convert(op));
        
        /// <summary>
        /// Chooses the editor by operator first and by property type second. For example, InList on
        /// a Guid property builds ArrayValueNode&lt;GuidValueNode&gt; through reflection, while
        /// Contains on a property of any type gives a StringValueNode.
        /// </summary>
        private ValueNode? CreateValueNode(IProperty property, FilterEditorOperator op)
        {
            switch (op)
            {
                case FilterEditorOperator.InList:
                case FilterEditorOperator.NotInList:
                    {
                        var valuenodetype = ValueNodeType(property.PropertyType);
                        if (valuenodetype == null) return null;
                        return Activator.CreateInstance(typeof(ArrayValueNode<>).MakeGenericType(valuenodetype)) as ValueNode;
                    }
                case FilterEditorOperator.BeginsWith:
                case FilterEditorOperator.Contains:
                case FilterEditorOperator.EndsWith:
                case FilterEditorOperator.Regex:
                    {
                        return new StringValueNode();
                    }
                case FilterEditorOperator.InQuery:
                case FilterEditorOperator.NotInQuery:
                    {
                        return new SubQueryNode(Configuration);
                    }
                case FilterEditorOperator.All:
                case FilterEditorOperator.None:
                    {
                        return null;
                    }
                case FilterEditorOperator.TagsContains:
                    {
                        // Tag matching needs the property's TagsEditor to build its editor;
                        // without one, no editor is made.
                        if (property.Editor is TagsEditor tagsEditor)
                            return new TagsValueNode(tagsEditor);
                        return null;
                    }
                default:
                    {
                        var valuenodetype = ValueNodeType(property.PropertyType);
                        if (valuenodetype == null) return null;
                        return Activator.CreateInstance(valuenodetype) as ValueNode;
                    }
            }
        }

        private ValueNode? CreateValueNode(string propertyName, Operator op) => CreateValueNode(propertyName, FilterEditorOperators.Convert(op));
        
        /// <summary>
        /// Resolves the name against DatabaseSchema for T; a name that does not resolve gives null
        /// instead of an editor.
        /// </summary>
        private ValueNode? CreateValueNode(string propertyName, FilterEditorOperator op)
        {
            var property = DatabaseSchema.Property(typeof(T), propertyName);
            if (property == null)
                return null;
            return CreateValueNode(property, op);
        }

        /// <summary>
        /// MemberNotNull lets the compiler treat the non-nullable Value as assigned once the
        /// constructor has called this. It only adds, so callers must first remove the previous
        /// Value from Children. The value is copied into the new editor before the editor is shown.
        /// </summary>
        [MemberNotNull(nameof(Value))]
        private void SetValueNode(ValueNode node, object value)
        {
            Value = node;
            Value.Value = value;
            Value.Margin = new Thickness(0, 0, 5, 0);
            Add(Value, 0, 6);

            CheckValueVisibilities();
        }

        private OperatorNode CreateOperatorNode(string? propertyName, Operator op, bool isNot) => CreateOperatorNode(propertyName, FilterEditorOperators.Convert(op), isNot);
        private OperatorNode CreateOperatorNode(string? propertyName, FilterEditorOperator op, bool isNot)
        {
            
            // Stays empty unless the property resolves, and an empty list collapses the node, so a
            // filter with no property shows no operator choice.
            var propoperators = new FilterEditorOperator[0];

            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                var property = DatabaseSchema.Property(typeof(T), propertyName);
                if (property != null)
                {
                    propoperators =
                        CoreUtils.ToArray(Operators.GetOperators(property), FilterEditorOperators.Convert);
                }
            }
            
            
            var node = new OperatorNode(op, isNot, propoperators) { Margin = new Thickness(0, 0, 5, 0)};
            
            node.Visibility = propoperators.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            
            // Every rebuilt node is wired to Operator_OperatorChanged, so operator changes still
            // reach this FilterNode after a property change has replaced the node.
            node.OperatorChanged += Operator_OperatorChanged;
            
            return node;
        }

        private ConstantNode CreateConstantNode(string? propertyName, Operator op, FilterConstant? constantvalue) => CreateConstantNode(propertyName, FilterEditorOperators.Convert(op), constantvalue);
        private ConstantNode CreateConstantNode(string? propertyName, FilterEditorOperator op, FilterConstant? constantvalue)
        {
            // Each item pairs display text with a constant; a leading blank item holding a null
            // constant lets the user go back to a typed value.
            var constants = new List<KeyValuePair<string, FilterConstant?>>();
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                var property = DatabaseSchema.Property(typeof(T), propertyName);
                if (property != null)
                {

                    var operatorType = FilterEditorOperators.Convert(op);
                    // Operators with no Operator counterpart get no constants.
                    if (operatorType != null)
                    {
                        var filtercons = Core.FilterConstants.Constants(property.PropertyType, operatorType.Value,
                            property.HasAttribute<AggregateAttribute>());
                        if (filtercons.Length != 0)
                        {
                            constants.Add(new KeyValuePair<string, FilterConstant?>("", null));
                            foreach (var constant in filtercons)
                                constants.Add(new KeyValuePair<string, FilterConstant?>(
                                    CoreUtils.Neatify(CoreUtils.GetCaption(constant)), constant));
                        }
                    }
                }
            }

            // With no constants there is no drop-down: null is returned, and every caller checks
            // for it.
            if (!constants.Any())
                return null;
            
            // Initializers run in order, so SelectedValuePath and ItemsSource are already in place
            // when SelectedConstant sets SelectedValue. The resulting selection change fires
            // before ConstantChanged is wired, so building the node triggers no visibility check.
            var ret = new ConstantNode()
            {
                DisplayMemberPath = "Key",
                SelectedValuePath = "Value",
                ItemsSource = constants,
                SelectedConstant = constantvalue,
                Margin = new Thickness(0, 0, 5, 0)
            };
            
            ret.ConstantChanged += ConstantChanged;

            return ret;

        }

        private ICustomValueNode? CreateCustomValueNode(string? propertyName, Operator op, CustomFilterValue? value) =>
            CreateCustomValueNode(propertyName, FilterEditorOperators.Convert(op), value);

        private ICustomValueNode? CreateCustomValueNode(string? propertyName, FilterEditorOperator op, CustomFilterValue? value)
        {

            // Custom values exist only when the configuration provides them, and its factory may
            // still return null for a given property and operator.
            if (!Configuration.HasCustomValue)
                return null;
            
            var node = Configuration.CreateCustomValueNode(typeof(T), propertyName, op, value);
            
            if (node != null)
            {
                node.FrameworkElement.Margin = new Thickness(0, 0, 5, 0);
                // Editing a custom value can change which value control is shown, so visibility is
                // checked again.
                node.ValueChanged += CustomValue_ValueChanged;
            }

            return node;
        }

        private void CustomValue_ValueChanged(ICustomValueNode sender, CustomFilterValue value)
        {
            CheckValueVisibilities();
        }

        /// <summary>
        /// The argument is the newly selected property name. The operator, constant, value and
        /// custom value controls are replaced in that order, because each of them depends on the
        /// property.
        /// </summary>
        private void Property_PropertyChanged(string property)
        {

            // Handle Operator changes ...
            
            Children.Remove(Operator);
            // The arguments are evaluated before the assignment, so the old node's operator and
            // negation carry over into the new one.
            Operator = CreateOperatorNode(Property.SelectedProperty, Operator.SelectedOperator, Operator.IsNot);
            Add(Operator, 0, 3);
            
            // Handle Constant changes
            
            if (Constant != null)
                Children.Remove(Constant);
            // Constants depend on the property type, so any constant chosen earlier is dropped
            // instead of being carried over.
            Constant = CreateConstantNode(property, Operator.SelectedOperator, null);
            if (Constant != null)
                Add(Constant, 0, 4);
            
            // Handle Value changes

            var oldvalue = Value.Value;

            // The old editor's value goes unchanged to the new editor, even when the new property
            // has a different type.
            Children.Remove(Value);
            var node = property != null
                    ? CreateValueNode(property, Operator.SelectedOperator)
                    : new EmptyValueNode()
                ;

            // node is null when the name does not resolve or when no editor fits the operator and
            // type, and EmptyValueNode takes its place.
            SetValueNode(node ??= new EmptyValueNode(), oldvalue);

            // Handle CustomValue changes ...

            CustomFilterValue? oldcustomvalue = null;
            // The custom value survives a property change: it is read from the old editor and
            // handed to the factory for the new property.
            if (CustomValue != null)
            {
                oldcustomvalue = CustomValue.Value;
                Children.Remove(CustomValue.FrameworkElement);
            }
            
            CustomValue = CreateCustomValueNode(property, Operator.SelectedOperator, oldcustomvalue);
            if (CustomValue != null)
                Add(CustomValue.FrameworkElement, 0, 5);

            // SetValueNode already checked visibility, but it did so before the new CustomValue
            // existed, so the check runs again.
            CheckValueVisibilities();
        }


        /// <summary>
        /// Rebuilds only the controls that depend on the operator, which are the constants and the
        /// value editor; the custom value editor stays as it is.
        /// </summary>
        private void Operator_OperatorChanged(FilterEditorOperator op, bool isNot)
        {

            if (Constant != null)
                Children.Remove(Constant);
            
            // The constant selected before is offered to the new drop-down, so it stays selected
            // whenever the new operator still lists it.
            Constant = CreateConstantNode(Property.SelectedProperty ?? null, Operator.SelectedOperator,
                Constant?.SelectedConstant ?? null);
            if (Constant != null)
                Add(Constant, 0, 4);

            var oldvalue = Value.Value;

            Children.Remove(Value);

            ValueNode? node;
            
            // With no property there is nothing to type, so an EmptyValueNode fills the cell;
            // SetValueNode then checks visibility again.
            if (Property.SelectedProperty == null)
                node = new EmptyValueNode();
            else
                node = CreateValueNode(Property.SelectedProperty, op)
                       ?? new EmptyValueNode();

            SetValueNode(node, oldvalue);
        }

        private void ConstantChanged(FilterConstant? constant)
        {
            CheckValueVisibilities();
        }

        /// <summary>
        /// Shows one value source. A selected constant hides the value and custom editors;
        /// otherwise a non-null custom value hides the value editor and the drop-down; otherwise
        /// everything present is shown. When the value editor is hidden, the placeholder fills its
        /// cell. Picking the blank drop-down item, for example, makes SelectedConstant null and
        /// falls through to the custom or plain editor.
        /// </summary>
        private void CheckValueVisibilities()
        {
            if (Constant?.SelectedConstant != null)
            {
                Value.Visibility = Visibility.Collapsed;
                ValuePlaceHolder.Visibility = Visibility.Visible;
                Constant.Visibility = Visibility.Visible;
                if (CustomValue != null)
                    CustomValue.FrameworkElement.Visibility = Visibility.Collapsed;
            }
            else if (CustomValue?.Value != null)
            {
                Value.Visibility = Visibility.Collapsed;
                ValuePlaceHolder.Visibility = Visibility.Visible;
                if (Constant != null)
                    Constant.Visibility = Visibility.Collapsed;
                CustomValue.FrameworkElement.Visibility = Visibility.Visible;
            }
            else
            {
                Value.Visibility = Visibility.Visible;
                ValuePlaceHolder.Visibility = Visibility.Collapsed;
                if (Constant != null)
                    Constant.Visibility = Visibility.Visible;
                if (CustomValue != null)
                    CustomValue.FrameworkElement.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets the attached Grid row, column and span on the element, then adds it as a child of
        /// this node.
        /// </summary>
        private void Add(UIElement element, int row, int column = 1, int columnSpan = 1)
        {
            element.SetValue(RowProperty, row);
            element.SetValue(ColumnProperty, column);
            element.SetValue(ColumnSpanProperty, columnSpan);
            
            Children.Add(element);
        }

        #endregion
    }
}
