/*
 * Declares logistics security descriptors as empty subclasses of the enabled or disabled
 * descriptor bases. All take LogisticsLicense and one entity type: PickingList, Delivery,
 * DeliveryItem or Consignment. The dock and module view descriptors use the enabled base. The
 * action descriptors that skip photos, update stock movements, complete, close, receive or archive
 * use the disabled base, except CanArchiveDeliveries.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The Caption refers to requisitions while the class name and the entity type argument are
    /// PickingList; the same holds for the next two descriptors.
    /// </summary>
    [Caption("Can Close Requisitions without Photos")]
    public class CanSkipPickingListPhotos: DisabledSecurityDescriptor<LogisticsLicense, PickingList>
    {
        public CanSkipPickingListPhotos() : base()
        {
        }
    }
    [Caption("Can Update Requisition Stock Movements")]
    public class CanUpdatePickingListStockMovements : DisabledSecurityDescriptor<LogisticsLicense, PickingList>
    {
        public CanUpdatePickingListStockMovements() : base()
        {
        }
    }
    [Caption("Can Archive Requisitions")]
    public class CanArchivePickingLists : DisabledSecurityDescriptor<LogisticsLicense, PickingList>
    {
        public CanArchivePickingLists() : base()
        {
        }
    }
    [Caption("Can Complete Deliveries")]
    public class CanCompleteDeliveries : DisabledSecurityDescriptor<LogisticsLicense, Delivery>
    {
        public CanCompleteDeliveries() : base()
        {
        }
    }
    [Caption("Can Complete Deliveries without Photos")]
    public class CanSkipDeliveryPhotos : DisabledSecurityDescriptor<LogisticsLicense, Delivery>
    {
        public CanSkipDeliveryPhotos() : base()
        {
        }
    }
    /// <summary>
    /// Uses the enabled base, unlike CanArchivePickingLists, so archiving deliveries and archiving
    /// picking lists derive from different base classes.
    /// </summary>
    [Caption("Can Archive Deliveries")]
    public class CanArchiveDeliveries : EnabledSecurityDescriptor<LogisticsLicense, Delivery>
    {
        public CanArchiveDeliveries() : base()
        {
        }
    }
    [Caption("View Delivery Dock")]
    public class CanViewDeliveryDock : EnabledSecurityDescriptor<LogisticsLicense, Delivery>
    {
        public CanViewDeliveryDock() : base()
        {
        }
    }
    /// <summary>
    /// This and CanViewDeliveredOnSite are the two logistics descriptors keyed on DeliveryItem;
    /// CanViewFactoryReadyToGo among the manufacturing descriptors also names DeliveryItem.
    /// </summary>
    [Caption("View Logistics Ready-To-Go Module")]
    public class CanViewLogisticsReadyToGo : EnabledSecurityDescriptor<LogisticsLicense, DeliveryItem>
    {
        public CanViewLogisticsReadyToGo() : base()
        {
        }
    }
    [Caption("View Delivered On Site Module")]
    public class CanViewDeliveredOnSite : EnabledSecurityDescriptor<LogisticsLicense, DeliveryItem>
    {
        public CanViewDeliveredOnSite() : base()
        {
        }
    }
    [Caption("View Consignments Dock")]
    public class CanViewConsignmentDock : EnabledSecurityDescriptor<LogisticsLicense, Consignment>
    {
        public CanViewConsignmentDock() : base()
        {
        }
    }
    /// <summary>
    /// Closing and receiving consignments are separate descriptors on the disabled base, while
    /// viewing the consignment dock uses the enabled base.
    /// </summary>
    [Caption("Close Consignments")]
    public class CanCloseConsignments : DisabledSecurityDescriptor<LogisticsLicense, Consignment>
    {
        public CanCloseConsignments() : base()
        {
        }
    }
    [Caption("Receive Consignments")]
    public class CanReceiveConsignments : DisabledSecurityDescriptor<LogisticsLicense, Consignment>
    {
        public CanReceiveConsignments() : base()
        {
        }
    }
    [Caption("View Deliveries Module")]
    public class CanViewDeliveriesModule : EnabledSecurityDescriptor<LogisticsLicense, Delivery>
    {
        public CanViewDeliveriesModule() : base()
        {
        }
    }
}
