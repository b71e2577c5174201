/*
 * Declares a delivery type contract holding only a description string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IDeliveryType
    {
        String Description { get; set; }
    }
}
