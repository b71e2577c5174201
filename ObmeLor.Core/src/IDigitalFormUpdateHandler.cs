/*
 * Two callback types, each taking an IDigitalFormDataModel.
 */
namespace ObmeLor.Core;

public delegate void DigitalFormUpdateHandler(IDigitalFormDataModel model);
public delegate void DigitalFormBeforeUpdateHandler(IDigitalFormDataModel model);
