/*
 * Lists the fields an elevation summary adds to the Quaravel elevation contract, among them a
 * fractional quantity and raw thumbnail bytes.
 */
using System;
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public interface ILogikalElevationSummary: IQuaravelElevation
{
    public Guid ID { get; set; }
    public string Description { get; set; }
    public string Model { get; set; }
    public string Size { get; set; }
    public double Quantity { get; set; }
    public byte[] Thumbnail { get; set; }
}
