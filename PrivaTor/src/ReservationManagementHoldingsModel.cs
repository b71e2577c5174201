/*
 * Describes one job's stock holdings split into three style buckets (current style, no style,
 * other styles) for display. The abstract base keeps the job identity, a WPF visibility flag and a
 * unit total per bucket. The generic subclass holds the typed stock lists and exposes them as
 * object through the BaseStock overrides, so code can read the lists without knowing the item
 * type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PrivaTor
{
    public abstract class ReservationManagementHoldingsModel
    {
        public Visibility Visibility { get; set; }
        
        public String JobNumber { get; set; }
        public String JobName { get; set; }
        public abstract object BaseStockOfCurrentStyle { get; }

        public abstract object BaseStockOfNoStyle { get; }

        public abstract object BaseStockOfOtherStyles { get; }
        
        public Double UnitsOfCurrentStyle { get; set; }
        public Double UnitsOfNoStyle { get; set; }
        public Double UnitsOfOtherStyles { get; set; }
        
        /// <summary>
        /// Despite the name, these flags are true for any value not effectively equal to zero, so
        /// negative totals count too.
        /// </summary>
        public bool CurrentStylePositive => !UnitsOfCurrentStyle.IsEffectivelyEqual(0);
        public bool NoStylePositive => !UnitsOfNoStyle.IsEffectivelyEqual(0);
        public bool OtherStylesPositive => !UnitsOfOtherStyles.IsEffectivelyEqual(0);

        /// <summary>
        /// True only when all three totals are effectively zero.
        /// </summary>
        public bool Empty => UnitsOfCurrentStyle.IsEffectivelyEqual(0) && UnitsOfNoStyle.IsEffectivelyEqual(0) && UnitsOfOtherStyles.IsEffectivelyEqual(0);
        public bool AlreadyAllocated { get; set; }

        public Guid JobID { get; set; }

        /// <summary>
        /// The chained constructor sets Visible first; this body then overrides it, so a
        /// default-built row with an empty job ID starts Collapsed.
        /// </summary>
        public ReservationManagementHoldingsModel() : this(Guid.Empty, "", "")
        {
            Visibility = Visibility.Collapsed;
        }

        public ReservationManagementHoldingsModel(Guid jobid, string jobnumber, string jobname)
        {
            JobNumber = jobnumber;
            JobID = jobid;
            JobName = jobname;
            Visibility = Visibility.Visible;
        }

    }

    public class ReservationManagementHoldingsModel<T>  : ReservationManagementHoldingsModel
    {
        public override object BaseStockOfCurrentStyle => StockOfCurrentStyle;

        public override object BaseStockOfNoStyle => StockOfNoStyle;

        public override object BaseStockOfOtherStyles => StockOfOtherStyles;

        public List<T> StockOfCurrentStyle { get; set; } = new List<T>();

        public List<T> StockOfNoStyle { get; set; } = new List<T>();
        
        public List<T> StockOfOtherStyles { get; set; } = new List<T>();

        public ReservationManagementHoldingsModel() { }

        public ReservationManagementHoldingsModel(Guid jobid, string jobnumber, string jobname) :
            base(jobid, jobnumber, jobname) { }

    }

}
