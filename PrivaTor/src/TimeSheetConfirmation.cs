/*
 * Callback signature that receives only a TimeSheetConfirmedArgs, with no sender.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public delegate void TimeSheetConfirmedEvent(TimeSheetConfirmedArgs e);
}
