/*
 * Hosts a dialog that edits a list by stacking one TValueNode editor per item, each with a "-"
 * button, above a single "+" button. ListGrid keeps (delete button, node) pairs in order and
 * rebuilds its rows and children from them after each change or batch. The popup creates the grid
 * in SetList and reads values back in GetList, which must be called with the same TValueNode type.
 * OK and Cancel set DialogResult, which decides what ShowDialog returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{

    public class ListGrid<TValueNode> : Grid where TValueNode : ValueNode, new()
    {
        /// <summary>
        /// The order of this list is both the row order and the order of the values GetList
        /// returns.
        /// </summary>
        List<(Button, TValueNode)> Nodes = new List<(Button, TValueNode)>();

        /// <summary>
        /// True while AddValues loads a batch, so each AddValue skips its rebuild and only one
        /// RefreshGrid runs at the end.
        /// </summary>
        private bool bChanging = false;

        public ListGrid()
        {
            // Column 0 stretches for the value editors; column 1 sizes to the 20-pixel "-" and "+"
            // buttons.
            ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            
            AddButton = new Button()
            {
                Content = "+",
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            AddButton.SetValue(Grid.ColumnProperty, 1);
            AddButton.Click += AddButton_Click;
            // AddButton must exist before this call; with no nodes the layout is a single row
            // holding only "+".
            RefreshGrid();
        }

        void RemoveNode(TValueNode node)
        {
            // Matches by reference, so only the pair that owns this node is removed.
            Nodes.RemoveAll(x => x.Item2 == node);
            RefreshGrid();
        }
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            AddValue(null);
        }

        public void AddValue(object? value,  int? index = null)
        {
            TValueNode node = new TValueNode()
            {
                Margin = new Thickness(0, 0, 5, 5)
            };
            // A null value, as sent by the "+" button, leaves the new node at its own default
            // instead of assigning null.
            if (value != null)
            {
                node.Value = value;
            }
            node.SetValue(Grid.ColumnProperty, 0);
            var delete = new Button()
            {
                Content = "-",
                Margin = new Thickness(0, 0, 0, 5),
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            delete.SetValue(Grid.ColumnProperty, 1);
            // The handler captures this node, so each "-" removes its own row even after other
            // rows are inserted or removed.
            delete.Click += (s, e) =>
            {
                RemoveNode(node);
            };

            // An index at or past the end appends; for example, index 5 with three nodes adds a
            // fourth node at the end.
            if (index == null || index >= Nodes.Count)
                Nodes.Add((delete, node));
            else
                Nodes.Insert(index.Value, (delete, node));

            if (!bChanging)
                RefreshGrid();
        }

        public void AddValues(IEnumerable<object?> values)
        {
            bChanging = true;
            foreach (var val in values)
                AddValue(val);
            bChanging = false;
            RefreshGrid();
        }

        public List<object?> GetList()
        {
            // Reads each node's current Value, so edits made in the editors are picked up at call
            // time.
            return Nodes.Select(x => x.Item2.Value).ToList();
        }

        Button AddButton;

        private void RefreshGrid()
        {
            // Everything is cleared and rebuilt from Nodes, renumbering rows so no gap is left
            // after a removal.
            RowDefinitions.Clear();
            Children.Clear();

            var row = 0;

            foreach (var (delete, node) in Nodes)
            {
                RowDefinitions.Add(new RowDefinition()
                {
                    Height = GridLength.Auto
                });

                delete.SetValue(Grid.RowProperty, row);
                node.SetValue(Grid.RowProperty, row);

                Children.Add(delete);
                Children.Add(node);

                row++;
            }
            RowDefinitions.Add(new RowDefinition()
            {
                Height = GridLength.Auto
            });
            AddButton.SetValue(Grid.RowProperty, row);
            Children.Add(AddButton);
        }
    }
    
    public partial class ArrayValueNodePopup : ThemableWindow
    {
        public ArrayValueNodePopup()
        {
            InitializeComponent();
        }

        public List<object?> GetList<TValueNode>() where TValueNode: ValueNode, new()
        {
            // Returns an empty list when SetList was not called or was called with a different
            // TValueNode type.
            if (Content.Child is not ListGrid<TValueNode> grid)
                return new List<object?>();

            return grid.GetList();
        }

        public void SetList<TValueNode>(IEnumerable<object?> values) where TValueNode: ValueNode, new()
        {
            var grid = new ListGrid<TValueNode>()
            {
                Margin = new Thickness(5)
            };
            grid.AddValues(values);
            
            Content.Child = grid;
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog then returns false, so ArrayValueNode keeps its old list.
            DialogResult = false;
            Close();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
