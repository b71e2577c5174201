/*
 * Exposes one delivery row as bindable properties, each reading and writing a column value through
 * the inherited Get and Set helpers. ConfigureColumns ties every property name to a path on the
 * Delivery entity, reaching into its linked type, job, contact, assignment and address.
 * JobDescription and TextSearchValues build display and search text from those column values.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Avalonia;

using Selnoto.Classes;

namespace PRS.Avalonia;

public class DeliveryShell : Shell<DeliveryModel, Delivery>
{

    /// <summary>
    /// Read-only here, because it has no setter; the value comes only from the Number column
    /// mapping.
    /// </summary>
    public Int32 Number => Get<int>();

    public String Notes
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public Guid TypeID
    {
        get => Get<Guid>();
        set => Set<Guid>(value);
    }

    public String TypeDescription
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public Guid JobID
    {
        get => Get<Guid>();
        set => Set<Guid>(value);
    }

    public String JobNumber
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public String JobName
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    /// <summary>
    /// Yields an empty string when no job is linked (JobID is Guid.Empty). Otherwise, for example,
    /// JobNumber "J100" and JobName "Depot" give "J100: Depot".
    /// </summary>
    public String JobDescription => JobID != Guid.Empty ? $"{JobNumber}: {JobName}" : "";

    public String Street
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public String City
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public String PostCode
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public Guid ContactID
    {
        get => Get<Guid>();
        set => Set<Guid>(value);
    }

    public String ContactName
    {
        get => Get<String>();
        set => Set<String>(value);
    }

    public DateTime Due
    {
        get => Get<DateTime>();
        set => Set<DateTime>(value);
    }

    /// <summary>
    /// Read-only, and mapped to the assignment's Date rather than to a field on the delivery
    /// itself.
    /// </summary>
    public DateTime Booked => Get<DateTime>();

    public DateTime Delivered
    {
        get => Get<DateTime>();
        set => Set<DateTime>(value);
    }

    public Double Latitude
    {
        get => Get<Double>();
        set => Set<Double>(value);
    }

    public Double Longitude
    {
        get => Get<Double>();
        set => Set<Double>(value);
    }

    /// <summary>
    /// Each string key matches a property name above, and the lambda gives the entity path that
    /// fills that column. A name that doesn't match would leave its property unbound.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<DeliveryModel, Delivery> columns)
    {
        columns
            .Map("Number", x => x.Number)
            .Map("Due", x => x.Due)
            .Map("Booked", x => x.Assignment.Date)
            .Map("Delivered", x => x.Delivered)
            .Map("TypeID", x => x.Type.ID)
            .Map("TypeDescription", x => x.Type.Description)
            .Map("JobID", x => x.Job.ID)
            .Map("JobNumber", x => x.Job.JobNumber)
            .Map("JobName", x => x.Job.Name)
            .Map("ContactID", x => x.Contact.ID)
            .Map("ContactName", x => x.Contact.Name)
            .Map("Street", x => x.Address.Street)
            .Map("City", x => x.Address.City)
            .Map("PostCode", x => x.Address.PostCode)
            .Map("Latitude", x => x.Address.Location.Latitude)
            .Map("Longitude", x => x.Address.Location.Longitude)
            .Map("Notes", x => x.Notes);
    }

    public override string[] TextSearchValues()
    {
        // Number is turned into text so that it can be matched alongside the string columns.
        return new[] { Number.ToString(), TypeDescription, JobNumber, JobName, JobNumber, ContactName, Street, City, PostCode, Notes };
    }
}
