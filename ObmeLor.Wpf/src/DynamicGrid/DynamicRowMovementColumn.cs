/*
 * Adds an arrow column at the start of a grid that moves a row one place up or down by calling the
 * supplied swap function with the row's index and its neighbour's. The arrow is hidden on the
 * first row for upward movement and on the last row for downward.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

    public class DynamicRowMovementColumn : DynamicImageColumn
    {
        private readonly ImageSource downarrow = Lucide.chevron_down;
        private readonly ImageSource uparrow = Lucide.chevron_up;

        private readonly Func<int, int, bool> Swap;

        public DynamicRowMovementColumn(DynamicRowMovement direction, Func<int, int, bool> swap) : base((r)=>null, null)
        {
            Direction = direction;
            Swap = swap;
            Image = GetImage;
            Action = MoveRow;
            Position = DynamicActionColumnPosition.Start;
        }
        public DynamicRowMovement Direction { get; }

        private static bool IsFirst(CoreRow? row)
        {
            // A null row counts as neither first nor last, so GetImage still returns an arrow for
            // it.
            if (row == null) return false;
            return row.Table.Rows.First() == row;
        }

        private static bool IsLast(CoreRow? row)
        {
            if (row == null) return false;
            return row.Table.Rows.Last() == row;
        }

        private ImageSource? GetImage(CoreRow? row)
        {
            ImageSource? result = null;
            if (Direction.Equals(DynamicRowMovement.Up))
            {
                if (!IsFirst(row))
                    result = uparrow;
            }
            else
            {
                if (!IsLast(row))
                    result = downarrow;
            }
            return result;
        }

        private bool MoveRow (CoreRow row)
        {
            if(row == null)
                return false;
            
            var destinationIndex = row.Index + ((Direction.Equals(DynamicRowMovement.Up) ? -1 : +1));
            // Bounds are checked before Swap runs, e.g. moving up from index 0 gives -1 and
            // returns false without calling it; otherwise Swap's result is returned.
            return destinationIndex > -1 && destinationIndex < row.Table.Rows.Count && Swap(row.Index, destinationIndex);
        }
    }
