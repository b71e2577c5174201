/*
 * Declares requisition item statuses and an entity exposing a Cancelled date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum JobRequisitionItemStatus
    {
        Stock,
        Treatment,
        Allocated,
        Issued,
        Cancelled,
        Archived,
        /// <summary>
        /// InStock and OnOrder take values 6 and 7; NoItems and Requisition alias Stock, zero.
        /// </summary>
        InStock, OnOrder, NoItems = Stock, Requisition = Stock
    }

    public interface IJobRequisitionItem: IEntity
    {
        public DateTime Cancelled { get; set; }
    }
}
