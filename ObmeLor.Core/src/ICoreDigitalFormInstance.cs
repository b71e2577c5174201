/*
 * Extends the base form instance with a number, description, form and blob data, the completing
 * user, a location and a parent link, and creates a data model from variables.
 */
using System;

namespace ObmeLor.Core;

public interface ICoreDigitalFormInstance : IBaseDigitalFormInstance, IEntity
{
    /// <summary>
    /// This attribute has its error flag set to true, so any use of the member fails to compile;
    /// ObsoleteProperty names the member that replaces it.
    /// </summary>
    [Obsolete("Replaced with Form",true)]
    [ObsoleteProperty("Form")]
    QAFormLink QAForm { get; }
    [Obsolete("Replaced with FormData",true)]
    [ObsoleteProperty("FormData")]
    string QAData { get; set; }
    
    string Number { get; set; }
    string Description { get; set; }

    string FormData { get; set; }
    string BlobData { get; set; }

    [Obsolete("Replaced with FormCompleted",true)]
    [ObsoleteProperty("FormCompleted")]
    DateTime QACompleted { get; set; }
    [Obsolete("Replaced with FormCompletedBy",true)]
    [ObsoleteProperty("FormCompletedBy")]
    UserLink QACompletedBy { get; }

    UserLink FormCompletedBy { get; }

    Location Location { get; }

    /// <summary>
    /// parent defaults to null, so a data model can be created from the variables alone.
    /// </summary>
    IDigitalFormDataModel CreateDataModel(DigitalFormVariable[] variables, Entity parent = null);
    IEntityLink Parent { get; }
    Guid ParentID();
    Type ParentType();
}
