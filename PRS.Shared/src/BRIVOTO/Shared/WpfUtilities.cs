/*
 * Extension methods that convert between the stored screen view setting and the dynamic grid's
 * split panel view, in both directions. Grid and Split keep their names, and ListForm pairs with
 * Form.
 */
#nullable enable
using System;

namespace BRIVOTO.Shared
{
    public static class WpfUtilities
    {
        public static ObmeLor.DynamicGrid.DynamicSplitPanelView ToSplitPanelView(this Selnoto.Classes.ScreenViewType viewType)
        {
            // Any value outside the three listed cases, such as an undefined integer cast to the
            // enum, falls back to Grid.
            return viewType switch
            {
                Selnoto.Classes.ScreenViewType.Grid => ObmeLor.DynamicGrid.DynamicSplitPanelView.Grid,
                Selnoto.Classes.ScreenViewType.Split => ObmeLor.DynamicGrid.DynamicSplitPanelView.Split,
                Selnoto.Classes.ScreenViewType.ListForm => ObmeLor.DynamicGrid.DynamicSplitPanelView.Form,
                _ => ObmeLor.DynamicGrid.DynamicSplitPanelView.Grid
            };
        }

        public static Selnoto.Classes.ScreenViewType ToScreenViewType(this ObmeLor.DynamicGrid.DynamicSplitPanelView view)
        {
            // Uses the same Grid fallback, so converting any of the three listed values there and
            // back returns the value it started from.
            return view switch
            {
                ObmeLor.DynamicGrid.DynamicSplitPanelView.Grid => Selnoto.Classes.ScreenViewType.Grid,
                ObmeLor.DynamicGrid.DynamicSplitPanelView.Split => Selnoto.Classes.ScreenViewType.Split,
                ObmeLor.DynamicGrid.DynamicSplitPanelView.Form => Selnoto.Classes.ScreenViewType.ListForm,
                _ => Selnoto.Classes.ScreenViewType.Grid
            };
        }
    }
}
