/*
 * Holds form variables and accepts loaded storage for each form instance Guid.
 */
using System;

namespace ObmeLor.Core;

public interface IDigitalFormReportDataModel
{
    DigitalFormVariable[] Variables { get; set; }

    void AddFormData(Guid formInstanceID, DFLoadStorage storage);
}
