using System;
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    // What each screen keeps per user (UserConfiguration) or for the whole company
    // (GlobalConfiguration) between sessions. Date ranges are replaced by the screen's preset view
    // unless that view is Custom.

    public class DailyActivityScreenSettings : IUserConfigurationSettings
    {
        public double Zoom { get; set; } = 100;

        public double ActivityColumnWidth { get; set; } = 300;

        public bool ShowPublicTasks { get; set; }

        public List<AssignmentFavourite> Favourites { get; set; } = new();
    }

    public class DeliveredOnSiteSettings : IUserConfigurationSettings
    {
        public int View { get; set; }

        public DateTime StartDate { get; set; } = DateTime.Today;

        public DateTime EndDate { get; set; } = DateTime.Today;
    }

    public class DeliveryScreenSettings : IUserConfigurationSettings
    {
        public ScreenViewType ViewType { get; set; } = ScreenViewType.Combined;

        public double AnchorWidth { get; set; } = 300;
    }

    public class JobScreenSettings : IUserConfigurationSettings
    {
        /// <summary>The job status the job dock lists; Guid.Empty lists all jobs.</summary>
        public Guid JobStatus { get; set; }
    }

    public class LeaveSettings : IUserConfigurationSettings
    {
        public Guid GroupID { get; set; }

        public List<Guid> SelectedGroups { get; set; } = new();

        public List<Guid> SelectedEmployees { get; set; } = new();

        public bool OnlyShowLeave { get; set; }

        /// <summary>Height of the employee list; zero means not yet set.</summary>
        public double ListSize { get; set; }
    }

    public class LiveMapsSettings : IUserConfigurationSettings
    {
        public GPSLocationType? GeofenceType { get; set; }

        public Guid GroupID { get; set; }
    }

    public class ManufacturingAllocationSettings : IUserConfigurationSettings
    {
        public Guid Section { get; set; }
    }

    public class ManufacturingSettings : IUserConfigurationSettings
    {
        /// <summary>In the order of the panel's order filter choices.</summary>
        public enum FilterOrdersOptions
        {
            All,
            OnlyOrdersReceived,
            OnlyOrderAssets
        }

        /// <summary>The factory shown; Guid.Empty shows all sections.</summary>
        public Guid FactoryID { get; set; }

        public ManufacturingViewType ViewType { get; set; }

        public bool SortByDueDate { get; set; } = true;

        public bool IncludeHeld { get; set; }

        public bool IncludeCompleted { get; set; }

        public FilterOrdersOptions FilterOrders { get; set; }

        /// <summary>Comma-separated column names of the export.</summary>
        public string ExportColumns { get; set; } = "";
    }

    public class ProductScreenSettings : IUserConfigurationSettings
    {
        public ScreenViewType ViewType { get; set; } = ScreenViewType.Combined;

        public double AnchorWidth { get; set; } = 300;

        public int SelectedDetailsGrid { get; set; }
    }

    public class PurchaseScreenSettings : IUserConfigurationSettings
    {
        public ScreenViewType ViewType { get; set; } = ScreenViewType.Combined;

        public double AnchorWidth { get; set; } = 300;
    }

    public class QuoteDiagramScreenSettings : IUserConfigurationSettings
    {
    }

    public class StockMovementSettings : IUserConfigurationSettings
    {
        public int View { get; set; }

        public DateTime StartDate { get; set; } = DateTime.Today;

        public DateTime EndDate { get; set; } = DateTime.Today;

        public bool ShowBatches { get; set; }

        public double BatchesWidth { get; set; } = 300;
    }

    public class TimeSheetSettings : IUserConfigurationSettings
    {
        public int View { get; set; }

        public DateTime StartDate { get; set; } = DateTime.Today;

        public DateTime EndDate { get; set; } = DateTime.Today;

        public bool FutureTimes { get; set; }

        public bool ApprovedOnly { get; set; }

        public ScreenViewType ViewType { get; set; } = ScreenViewType.Combined;

        public double AnchorWidth { get; set; } = 300;
    }

    public class MobileClockOnSettings : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>The threshold a clock-on from the mobile app is checked against.</summary>
        [EditorSequence(1)]
        [IntegerEditor]
        public int Threshold { get; set; }
    }

    public class TreatmentPOSettings : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>The category given to purchase orders raised for treatments.</summary>
        [EditorSequence(1)]
        public PurchaseOrderCategoryLink DefaultTreatmentPurchaseOrderCategory { get; set; }
    }
}
