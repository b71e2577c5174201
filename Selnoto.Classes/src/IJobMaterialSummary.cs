/*
 * Holds per-material quantity totals as doubles: bill of materials, requisitions, picking lists,
 * issued, reserved and on order, with job shortage and free stock figures; computing them is left
 * to implementers.
 */
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobMaterialSummary
    {
        double BillOfMaterials { get; set; }
        
        double Requisitions { get; set; }
        
        double PickingLists { get; set; }
        
        double Issued { get; set; }
        
        double ReservedStock { get; set; }

        double OnOrder { get; set; }
        
        double JobShortage { get; set; }

        double FreeOnHand { get; set; }

        double FreeOnOrder { get; set; }

        double FreeStockTotal { get; set; }

        double FreeStockShortage { get; set; }
    }
}
