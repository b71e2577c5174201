/*
 * A dialog for writing an expression in a text box, with clickable function templates and a tree
 * of variable names to insert. The static constructor fills the shared FunctionTemplates catalog
 * once. It adds the built-in Math, Logical, Statistical, String, Date and Conversion entries
 * first, then those from CoreExpression.Functions. The instance constructor turns dotted variable
 * names into a sorted tree before the XAML loads. Inserted function calls carry parameter
 * placeholders written as {name}, and clicking, typing and Tab or Shift+Tab use tagRegex and
 * backTagRegex to replace them or step between them, while Expression exposes the editor text to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Expressive.Functions;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.DynamicGrid
{
    public partial class ExpressionEditorWindow : Window
    {
        public IEnumerable<ExpressionEditorVariable> Variables { get; private set; }

        public string Expression
        {
            get => Editor.Text;
            set => Editor.Text = value;
        }

        /// <summary>
        /// Groups in registration order, each pairing a group name with its templates; the list is
        /// static, so every window shares the one catalog built by the static constructor.
        /// </summary>
        public static List<Tuple<string, List<FunctionTemplate>>> FunctionTemplates = new();

        /// <summary>
        /// Matches a placeholder: a brace, one or more non-whitespace characters, then a closing
        /// brace. Because \S+ is greedy, the match runs to the last closing brace in a
        /// whitespace-free run, so {a}{b} matches as one tag; inserted templates put ", " between
        /// tags, so each of those still matches alone.
        /// </summary>
        private static Regex tagRegex = new Regex(@"\{\S+\}");
        /// <summary>
        /// Same pattern scanned right to left, so Match(text, start) finds the nearest tag lying
        /// wholly before start.
        /// </summary>
        private static Regex backTagRegex = new Regex(@"\{\S+\}", RegexOptions.RightToLeft);

        /// <summary>
        /// Adds a template to the named group, creating that group at the end of FunctionTemplates
        /// on first use; a null description becomes empty. Duplicates are not checked, so two
        /// templates may share a name.
        /// </summary>
        private static void RegisterFunctionTemplate(string group, string name, string description, List<IFunctionParameter> parameters)
        {
            var funcs = FunctionTemplates.FirstOrDefault(x => x.Item1 == group)?.Item2;
            if (funcs == null)
            {
                funcs = new List<FunctionTemplate>();
                FunctionTemplates.Add(new Tuple<string, List<FunctionTemplate>>(group, funcs));
            }
            funcs.Add(new FunctionTemplate
            {
                Name = name,
                Parameters = parameters,
                Description = description ?? ""
            });
        }

        /// <summary>
        /// Parses each parameter spec as "type name" or a bare "name": "double x" gives name x with
        /// type double, and "value" gives name value with an empty type. Any words after the second
        /// are ignored.
        /// </summary>
        private static void RegisterFunctionTemplate(string group, string name, params string[] parameters)
        {
            RegisterFunctionTemplate(group, name, null, parameters.Select(x =>
            {
                var split = x.Split(' ');
                if (split.Length == 1)
                {
                    return new FunctionParameter(split[0], "") as IFunctionParameter;
                }
                else
                {
                    return new FunctionParameter(split[1], split[0]) as IFunctionParameter;
                }
            }).ToList());
        }

        /// <summary>
        /// Same parsing as the overload above, but keeps the description, which may mention
        /// parameters by their {name}.
        /// </summary>
        private static void RegisterFunctionTemplateDesc(string group, string name, string description, params string[] parameters)
        {
            RegisterFunctionTemplate(group, name, description, parameters.Select(x =>
            {
                var split = x.Split(' ');
                if (split.Length == 1)
                {
                    return new FunctionParameter(split[0], "") as IFunctionParameter;
                }
                else
                {
                    return new FunctionParameter(split[1], split[0]) as IFunctionParameter;
                }
            }).ToList());
        }

        /// <summary>
        /// Runs once, before the class is first used. Built-in entries are registered first, so
        /// their groups come before any group that only CoreExpression.Functions introduces, and
        /// functions there that use an existing group name join that group.
        /// </summary>
        static ExpressionEditorWindow()
        {

            RegisterFunctionTemplate("Math", "Abs", "double x");
            RegisterFunctionTemplate("Math", "Acos", "double x");
            RegisterFunctionTemplate("Math", "Asin", "double x");
            RegisterFunctionTemplate("Math", "Atan", "double x");
            RegisterFunctionTemplate("Math", "Ceiling", "double x");
            RegisterFunctionTemplate("Math", "Cos", "double x");
            // A lone "..." becomes one parameter named ... with no type, inserted as {...}.
            RegisterFunctionTemplate("Math", "Count", "...");
            RegisterFunctionTemplate("Math", "Exp", "double exp");
            RegisterFunctionTemplate("Math", "Floor", "double x");
            RegisterFunctionTemplate("Math", "IEEERemainder", "double x", "double y");
            RegisterFunctionTemplate("Math", "Log10", "double x");
            RegisterFunctionTemplate("Math", "Log", "double x", "double base");
            RegisterFunctionTemplate("Math", "Max", "double x", "double y");
            RegisterFunctionTemplate("Math", "Min", "double x", "double y");
            RegisterFunctionTemplateDesc("Math", "Pow", "Returns {base} ^ {exp}.", "double base", "double exp");
            RegisterFunctionTemplate("Math", "Random");
            RegisterFunctionTemplateDesc("Math", "Round", "Rounds a number to a particular number of decimal places, given by {precision}.", "double x", "double precision");
            RegisterFunctionTemplate("Math", "Sign", "double x");
            RegisterFunctionTemplate("Math", "Sin", "double x");
            RegisterFunctionTemplate("Math", "Sqrt", "double x");
            RegisterFunctionTemplate("Math", "Tan", "double x");
            RegisterFunctionTemplate("Math", "Truncate", "double x");

            RegisterFunctionTemplateDesc("Logical", "If", "If {condition} is true or non-zero, returns {exp1}; otherwise, returns {exp2}.", "bool condition", "exp1", "exp2");
            RegisterFunctionTemplateDesc("Logical", "In", "Returns true if {value} is in the list of values.", "value", "...");

            RegisterFunctionTemplateDesc("Statistical", "Average", "Takes the average of a list of numbers.", "double ...");
            RegisterFunctionTemplateDesc("Statistical", "Mean", "Calculates the mean for a list of numbers.", "double ...");
            RegisterFunctionTemplateDesc("Statistical", "Median", "Calculates the median for a list of numbers.", "double ...");
            RegisterFunctionTemplateDesc("Statistical", "Mode", "Calculates the mode for a list of numbers.", "double ...");
            RegisterFunctionTemplateDesc("Statistical", "Sum", "Calculates the sum of a list of numbers.", "double ...");

            RegisterFunctionTemplate("String", "Contains", "string text", "str value");
            RegisterFunctionTemplate("String", "EndsWith", "string text", "str value");
            RegisterFunctionTemplate("String", "Length", "string value");
            RegisterFunctionTemplate("String", "PadLeft", "string value", "int length", "char character");
            RegisterFunctionTemplate("String", "PadRight", "string value", "int length", "char character");
            RegisterFunctionTemplate("String", "StartsWith", "string text", "string value");
            RegisterFunctionTemplate("String", "Substring", "string text", "int startIndex", "int length");

            RegisterFunctionTemplate("Date", "AddYears", "date date", "int years");
            RegisterFunctionTemplate("Date", "AddMonths", "date date", "int months");
            RegisterFunctionTemplate("Date", "AddDays", "date date", "int days");
            RegisterFunctionTemplate("Date", "AddHours", "date date", "int hrs");
            RegisterFunctionTemplate("Date", "AddMinutes", "date date", "int mins");
            RegisterFunctionTemplate("Date", "AddSeconds", "date date", "int secs");
            RegisterFunctionTemplate("Date", "AddMilliseconds", "date date", "int ms");
            RegisterFunctionTemplate("Date", "YearOf", "date date");
            RegisterFunctionTemplate("Date", "MonthOf", "date date");
            RegisterFunctionTemplate("Date", "DayOf", "date date");
            RegisterFunctionTemplate("Date", "HourOf", "date date");
            RegisterFunctionTemplate("Date", "MinuteOf", "date date");
            RegisterFunctionTemplate("Date", "SecondOf", "date date");
            RegisterFunctionTemplate("Date", "MillisecondOf", "date date");
            RegisterFunctionTemplate("Date", "DaysBetween", "date date", "date date");
            RegisterFunctionTemplate("Date", "HoursBetween", "date date", "date date");
            RegisterFunctionTemplate("Date", "MinutesBetween", "date date", "date date");
            RegisterFunctionTemplate("Date", "SecondsBetween", "date date", "date date");
            RegisterFunctionTemplate("Date", "MillisecondsBetween", "date date", "date date");

            // Date is registered twice, with one and with two parameters, and both templates stay
            // in the group.
            RegisterFunctionTemplate("Conversion", "Date", "value");
            RegisterFunctionTemplate("Conversion", "Date", "value", "string format");
            RegisterFunctionTemplate("Conversion", "Decimal", "value");
            RegisterFunctionTemplate("Conversion", "Double", "value");
            RegisterFunctionTemplate("Conversion", "Integer", "value");
            RegisterFunctionTemplate("Conversion", "Long", "value");
            RegisterFunctionTemplate("Conversion", "String", "value");

            // Each func.Parameters entry goes through the same "type name" parsing as the built-in
            // specs.
            foreach (var func in CoreExpression.Functions)
            {
                RegisterFunctionTemplateDesc(func.Group, func.Name, func.Description, func.Parameters);
            }

        }

        /// <summary>
        /// Builds a tree from dotted names: "Order.Customer.Name" yields node Order (path Order),
        /// its child Customer (path Order.Customer) and the leaf Name, which holds the full name.
        /// varDict maps each intermediate path to its node, so later names with the same prefix
        /// share that node.
        /// </summary>
        public ExpressionEditorWindow(IEnumerable<string> variables)
        {
            var varDict = new Dictionary<string, ExpressionEditorVariable>();
            var vars = new List<ExpressionEditorVariable>();

            foreach (var variable in variables)
            {
                var display = variable;

                // Display text is the part after the last dot, or the whole name when it has no
                // dot.
                var lastPath = variable.LastIndexOf('.');
                if (lastPath != -1)
                    display = variable[(lastPath + 1)..];
                var variableObj = new ExpressionEditorVariable(variable, display, new List<ExpressionEditorVariable>());

                var parts = variable.Split('.');
                // Walks down from the top-level list, creating each missing ancestor; the loop
                // stops before the last part, which is the leaf added below.
                var children = vars;
                string path = null;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (path == null)
                        path = parts[i];
                    else
                        path += "." + parts[i];

                    if (!varDict.TryGetValue(path, out var curVar))
                    {
                        curVar = new ExpressionEditorVariable(path, parts[i], new List<ExpressionEditorVariable>());
                        varDict.Add(path, curVar);
                        children.Add(curVar);
                    }
                    children = curVar.ChildVariables;
                }

                children.Add(variableObj);
            }

            SortVariables(vars);

            // Variables raises no change notification, so the tree is complete and sorted before
            // InitializeComponent builds the XAML.
            this.Variables = vars;

            InitializeComponent();
        }

        /// <summary>
        /// Sorts every level in place: nodes with children come before leaves, and ties are ordered
        /// by Display using the culture-sensitive string.CompareTo. For example, [b, Order (with
        /// children), a] becomes [Order, a, b]; the method then recurses into each node's children.
        /// </summary>
        private void SortVariables(List<ExpressionEditorVariable> vars)
        {
            vars.Sort((a, b) =>
            {
                if (a.HasChildren && !b.HasChildren)
                    return -1;
                if (!a.HasChildren && b.HasChildren)
                    return 1;

                return a.Display.CompareTo(b.Display);
            });

            foreach (var variable in vars)
            {
                SortVariables(variable.ChildVariables);
            }
        }

        private void ExpressionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Editor.Focus();
        }

        /// <summary>
        /// Inserts at the caret and leaves the caret after the new text. Assigning Text replaces
        /// the whole content, so the target index is computed first and set afterwards: with the
        /// caret at 4, inserting "Abs(" leaves it at 8.
        /// </summary>
        private void InsertText(string text)
        {
            int desiredPos = Editor.CaretIndex + text.Length;
            Editor.Text = Editor.Text.Insert(Editor.CaretIndex, text);
            Editor.CaretIndex = desiredPos;
        }

        /// <summary>
        /// Inserts at the caret but restores the caret to its old index, before the inserted text;
        /// FunctionTemplate_Click uses this for the parameter list so the caret stays just after
        /// the opening parenthesis.
        /// </summary>
        private void AppendText(string text)
        {
            int curPos = Editor.CaretIndex;
            Editor.Text = Editor.Text.Insert(Editor.CaretIndex, text);
            Editor.CaretIndex = curPos;
        }

        /// <summary>
        /// Removes a span and repositions the caret: a caret inside the span moves to start, and
        /// any other caret is moved back by length, which keeps a caret after the span on the same
        /// character.
        /// </summary>
        private void DeleteText(int start, int length)
        {
            int caretPos = Editor.CaretIndex;
            Editor.Text = Editor.Text.Remove(start, length);
            if (caretPos >= start && caretPos < start + length)
            {
                Editor.CaretIndex = start;
            }
            else
            {
                Editor.CaretIndex = caretPos - length;
            }
        }

        /// <summary>
        /// Deletes the tag the caret is in and reports whether it did. The nearest '{' at or before
        /// the caret must start a tag match, and the caret must lie before that tag's end. In
        /// "Pow({base}, {exp})" with the caret at 5, the '{' is at 4 and the match is {base} of
        /// length 6; since 5 &lt; 10, the text becomes "Pow(, {exp})" with the caret at 4. A caret
        /// at the end of the text never deletes anything.
        /// </summary>
        private bool DeletePlaceholder()
        {
            if (Editor.CaretIndex >= Editor.Text.Length)
                return false;
            var lastTagIdx = Editor.Text.LastIndexOf('{', Editor.CaretIndex);
            if (lastTagIdx == -1)
                return false;
            var match = tagRegex.Match(Editor.Text, lastTagIdx);
            if (!match.Success)
                return false;
            var tagIdx = match.Index;
            // If the first tag found from that brace starts further right, the brace does not open
            // a tag, so the caret is not inside one.
            if (tagIdx != lastTagIdx)
                return false;
            var tagLength = match.Length;
            // A caret at or past the closing brace is outside the tag.
            if (Editor.CaretIndex >= tagIdx + tagLength)
                return false;

            DeleteText(tagIdx, tagLength);
            return true;
        }

        /// <summary>
        /// Moves the caret to the start of the nearest tag that ends before the character just left
        /// of the caret. With the caret at 12, the start of {exp} in "Pow({base}, {exp})", the
        /// search covers "Pow({base}," and lands at 4. Starting one character to the left skips a
        /// tag whose closing brace sits right before the caret.
        /// </summary>
        private void JumpPlaceholderBackwards()
        {
            if (Editor.CaretIndex == 0)
                return;

            var match = backTagRegex.Match(Editor.Text, Editor.CaretIndex - 1);
            if (!match.Success)
                return;
            Editor.CaretIndex = match.Index;
        }

        /// <summary>
        /// Moves the caret to the start of the next tag. By default the search begins one past the
        /// caret, so Tab from the start of a tag goes on to the following tag; allowStart also
        /// accepts a tag that begins at the caret. Nothing happens at the end of the text or when
        /// no tag follows.
        /// </summary>
        private void JumpPlaceholder(bool allowStart = false)
        {
            if (Editor.CaretIndex >= Editor.Text.Length)
                return;

            var startIdx = allowStart ? Editor.CaretIndex : Editor.CaretIndex + 1;
            var match = tagRegex.Match(Editor.Text, startIdx);
            if (!match.Success)
                return;

            Editor.CaretIndex = match.Index;
        }

        /// <summary>
        /// Inserts a call such as Pow({base}, {exp}), first replacing any placeholder the caret is
        /// in. InsertText leaves the caret after "Pow(", and AppendText then adds the tag list and
        /// ")" without moving it, so the caret rests at the first parameter tag.
        /// </summary>
        private void FunctionTemplate_Click(object sender, MouseButtonEventArgs e)
        {
            var template = (sender as FrameworkElement).Tag as FunctionTemplate;
            if (template == null)
                return;

            var deleted = DeletePlaceholder();

            InsertText(template.Name + "(");
            AppendText(string.Join(", ", template.Parameters.Select(x =>
            {
                return "{" + x.Name + "}";
            })) + ")");

            // After a placeholder was replaced, jump to the next tag at or after the caret. That
            // is the new call's first tag, or, for a call with no parameters such as Random(), the
            // next remaining tag of the enclosing call.
            if (deleted)
                JumpPlaceholder(true);
        }

        /// <summary>
        /// Writes the Tag string as [name], replacing any placeholder the caret is in; the caret
        /// ends after the closing bracket.
        /// </summary>
        private void Variable_Click(object sender, MouseButtonEventArgs e)
        {
            var variable = (sender as FrameworkElement).Tag as string;
            if (variable == null)
                return;

            DeletePlaceholder();
            InsertText("[" + variable + "]");
        }

        /// <summary>
        /// Handling the preview event cancels the loss of keyboard focus, so the editor keeps its
        /// focus and caret while templates and variables are clicked.
        /// </summary>
        private void Editor_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Typing with the caret inside a tag first deletes the whole tag, so the typed text takes
        /// its place.
        /// </summary>
        private void Editor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DeletePlaceholder();
        }

        /// <summary>
        /// Tab moves to the next tag and Shift+Tab to the previous one; the key is marked handled
        /// so it is consumed here.
        /// </summary>
        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    JumpPlaceholderBackwards();
                }
                else
                {
                    JumpPlaceholder();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog and returns true to the
        /// caller.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }

    /// <summary>
    /// ParamType may be empty for untyped parameters, in which case Tooltip shows the name alone.
    /// </summary>
    public class FunctionParameter : IFunctionParameter
    {
        public string Name { get; set; }
        public string ParamType { get; set; }

        public FunctionParameter(string name, string paramType)
        {
            this.Name = name;
            this.ParamType = paramType;
        }
    }

    /// <summary>
    /// The type text is the full CLR name of TParam, for example System.Double for double.
    /// </summary>
    public class FunctionParameter<TParam> : IFunctionParameter
    {
        public string Name { get; set; }
        public string ParamType { get => typeof(TParam).ToString(); }

        public FunctionParameter(string name)
        {
            this.Name = name;
        }
    }

    /// <summary>
    /// Template lists only the parameter names, as in "If(condition, exp1, exp2)". Tooltip puts
    /// each parameter's type before its name when a type is set, as in "If(bool condition, exp1,
    /// exp2)".
    /// </summary>
    public class FunctionTemplate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<IFunctionParameter> Parameters { get; set; }

        public string Template
        {
            get
            {
                return Name + "(" + string.Join(", ", Parameters.Select(x => x.Name)) + ")";
            }
        }

        public string Tooltip
        {
            get
            {
                return Name + "(" + string.Join(", ", Parameters.Select(x =>
                {
                    if (string.IsNullOrWhiteSpace(x.ParamType))
                        return x.Name;
                    return x.ParamType + " " + x.Name;
                })) + ")";
            }
        }
    }
}
