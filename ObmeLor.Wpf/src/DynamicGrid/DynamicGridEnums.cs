/*
 * Declares option enums for grids, tree grids, split panels, tabs, menus, row moves and documents;
 * aliases equal the member they copy and can't be told apart once stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid
{
    public enum DynamicGridSelectionUnit
    {
        /// <summary>
        /// Cell is 0, so an unset selection unit means per-cell selection.
        /// </summary>
        Cell,
        Row
    }

    /// <summary>
    /// Values are distinct bits, so views combine: Master | Detail = 3. No member is 0, so a
    /// default value names no view.
    /// </summary>
    [Flags]
    public enum DynamicSplitPanelView
    {
        Master = 1,
        Detail = 2,
        Combined = 4,
        /// <summary>
        /// Each alias copies Master, Detail or Combined, so Split == Toggle == 4, and ToString on
        /// such a value may print any of its names.
        /// </summary>
        Grid = Master, List = Master, GridOnly = Master, Anchor = Master, AnchorListOnlyColumn = Master, Editor = Detail, DetailOnly = Detail, TOP_DETAIL = Combined, LEFT_DETAIL = Combined, SplitHorizontal = Combined, Form = Detail, Split = Combined, SplitDocked = Combined, Toggle = Combined, Top = Master, Details = Detail
    }

    /// <summary>
    /// A single value, not flags, unlike DynamicSplitPanelView.
    /// </summary>
    public enum DynamicSplitPanelAnchor
    {
        Master,
        Detail
    }

    public enum DynamicTabControlChangedType
    {
        Select,
        Deselect
    }

    public enum DynamicGridLines
    {
        Both,
        Horizontal,
        Vertical,
        None,
    }

    public enum DynamicTreeGridLines
    {
        Both,
        Horizontal,
        Vertical,
        None
    }

    public enum DynamicTreeGridExpandMode
    {
        All,
        Root,
        None
    }

    public enum DynamicActionColumnPosition
    {
        Start,
        End,
        /// <summary>
        /// Hidden is 2; the aliases below reuse 0 and 1, so a default position is Start.
        /// </summary>
        Hidden,
        Left = Start,
        Right = End,
        Front = Start,
        Position0 = Start,
        AfterActions = End
    }

    public enum DynamicGridButtonPosition
    {
        Left,
        Right,
    }

    public enum DynamicGridMaskColumnButtonPosition
    {
        Left,
        Right,
    }

    public enum DynamicMenuStatus
    {
        Enabled,
        Disabled,
        Hidden,
        /// <summary>
        /// Normal equals Enabled, 0, which is also the default status.
        /// </summary>
        Normal = Enabled,
    }

    public enum DynamicRowMovement
    {
        Up,
        Down,
    }

    public enum DocumentAction
    {
        /// <summary>
        /// Replace is 0, the value of an unset action.
        /// </summary>
        Replace,
        UseExisting,
        MakeCopy,
    }

}
