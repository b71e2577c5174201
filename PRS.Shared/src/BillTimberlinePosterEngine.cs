/*
 * Declares a Timberline poster engine bound to bills and their settings.
 */
using Selnoto.Classes;
using ObmeLor.Poster.Timberline;

namespace PRS.Shared
{
    public class BillTimberlinePosterEngine<T>  : TimberlinePosterEngine<Bill, BillTimberlineSettings>
    {
    }
    
}
