/*
 * Declares manufacturing security descriptors, all on the enabled base with ManufacturingLicense;
 * most take ManufacturingPacket as their entity type. Each class adds only a Caption string and an
 * empty constructor, and behaviour comes from EnabledSecurityDescriptor. One descriptor is marked
 * obsolete as an error, so source code can no longer refer to it.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Configure Manufacturing Panels")]
    public class CanConfigureManufacturingPanels : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanConfigureManufacturingPanels() : base()
        {
        }
    }
    [Caption("View Factory Status Module")]
    public class CanViewFactoryStatus : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanViewFactoryStatus() : base()
        {
        }
    }
    [Caption("View Factory Allocation Module")]
    public class CanViewFactoryAllocation : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanViewFactoryAllocation() : base()
        {
        }
    }
    [Caption("Distribute Packets")]
    public class CanDistributePackets : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanDistributePackets() : base()
        {
        }
    }
    [Caption("Manage Packet Status")]
    public class CanManageManufacturingPacketStatus : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanManageManufacturingPacketStatus() : base()
        {
        }
    }
    [Caption("View Factory Floor Module")]
    public class CanViewFactoryFloor : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanViewFactoryFloor() : base()
        {
        }
    }
    [Caption("Configure Factory Floor")]
    public class CanConfigureFactoryFloor : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanConfigureFactoryFloor() : base()
        {
        }
    }
    [Caption("Manage Pending Packets")]
    public class CanManagePendingPackets : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanManagePendingPackets() : base()
        {
        }
    }
    /// <summary>
    /// The only descriptor here with two entity types, ManufacturingPacket and DeliveryItem, so it
    /// uses the three-argument form of the enabled base.
    /// </summary>
    [Caption("View Ready-To-Go Module")]
    public class CanViewFactoryReadyToGo : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket, DeliveryItem>
    {
        public CanViewFactoryReadyToGo() : base()
        {
        }
    }
    /// <summary>
    /// The class name says view settings while the Caption says manage configuration; the entity
    /// type argument is ManufacturingFactory rather than ManufacturingPacket.
    /// </summary>
    [Caption("Manage Factory Configuration")]
    public class CanViewFactorySettings : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingFactory>
    {
        public CanViewFactorySettings() : base()
        {
        }
    }
    /// <summary>
    /// Keyed on ManufacturingHistory instead of ManufacturingPacket.
    /// </summary>
    [Caption("Track Manufacturing History")]
    public class CanTrackManufacturingHistory : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingHistory>
    {
        public CanTrackManufacturingHistory(): base()
        {
        }
    }
    /// <summary>
    /// Obsolete with the error flag set to true turns any source reference to this type into a
    /// compile error, yet the class is still declared and stays in the compiled assembly.
    /// </summary>
    [Caption("Print Drawings from Factory Floor Screen")]
    [Obsolete("Direct Printing replaved by Save Function launching external file viewer", true)]
    public class CanPrintFactoryFloorDrawings : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanPrintFactoryFloorDrawings() : base()
        {
        }
    }

    /// <summary>
    /// Same base and type arguments as the obsolete print descriptor above, differing only in class
    /// name and Caption.
    /// </summary>
    [Caption("Save Drawings from Factory Floor Screen")]
    public class CanSaveFactoryFloorDrawings : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        public CanSaveFactoryFloorDrawings() : base()
        {

        }
    }

    [Caption("Can Issue Packets To Factory")]
    public class CanIssuePackets : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        /// <summary>
        /// Omitting : base() still runs the parameterless base constructor implicitly, so this
        /// constructor behaves like the others in the file.
        /// </summary>
        public CanIssuePackets()
        {
        }
    }

    [Caption("Can View Manufacturing Module On Mobile")]
    public class CanViewManufacturingOnMobile : EnabledSecurityDescriptor<ManufacturingLicense, ManufacturingPacket>
    {
        /// <summary>
        /// Same implicit base constructor call as CanIssuePackets.
        /// </summary>
        public CanViewManufacturingOnMobile()
        {

        }
    }
}
