/*
 * Modal dialog that builds a root FilterNode<T> from a Filter<T> and reads the edited filter back
 * from that node. SetFilter must run before the window is shown, because it creates the node and
 * places it in the content area. Execute wraps this sequence for callers that know T at compile
 * time.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public partial class FilterEditorWindow : ThemableWindow
    {
        private BaseFilterNode FilterNode;
        private FilterEditorConfiguration Configuration;

        public FilterEditorWindow(FilterEditorConfiguration configuration = null)
        {
            InitializeComponent();

            Configuration = configuration;
        }

        public void SetFilter<T>(Filter<T> filter)
        {
            FilterNode = new FilterNode<T>(filter, FilterNodeType.ROOT, Configuration);   
            FilterNode.Margin = new Thickness(5);
            Content.Content = FilterNode;
            Title = $"Edit {typeof(T).Name} Filter";
        }

        public Filter<T> GetFilter<T>()
        {
            // Returns null if SetFilter was never called, or if it was called with a different T,
            // because the cast then fails.
            return (FilterNode as FilterNode<T> )?.GetFilter();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The ref argument is replaced only when the dialog is accepted; a null input is edited as
        /// a new, empty Filter&lt;T&gt;.
        /// </summary>
        public static bool Execute<T>(ref Filter<T> filter, FilterEditorConfiguration config = null)
        {
            FilterEditorWindow window = new FilterEditorWindow(config);
            window.SetFilter<T>(filter ?? new Filter<T>());
            if(window.ShowDialog() ?? false)
            {
                filter = window.GetFilter<T>();
                return true;
            }
            return false;
        }
    }
}
