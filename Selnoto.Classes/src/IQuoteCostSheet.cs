/*
 * Declares sequenceable quote cost sheet entities, their kit-linked children and sequenceable line
 * items typed by QuoteCostSheetItemLineType.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IQuoteCostSheet: IEntity, ISequenceable
    {
        String Description { get; set; }
    }
    
    /// <summary>
    /// Not sequenceable, unlike the sheet and its items.
    /// </summary>
    public interface IQuoteCostSheetChild: IEntity
    {
        KitLink Kit { get; set; }
    }

    public interface IQuoteCostSheetItem : IEntity, ISequenceable
    {
        QuoteCostSheetItemLineType Type { get; set; }

    }
}
