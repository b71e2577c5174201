/*
 * Shell contract for one digital form instance: identity, number, parent and form references,
 * descriptive text, a Data string, and created, started, completed and cancelled times. Only ID
 * and Created lack setters.
 */
using System;
using System.ComponentModel;
using ObmeLor.Avalonia;

namespace PRS.Avalonia;

public interface IDigitalFormInstanceShell : IShell, INotifyPropertyChanged
{
    Guid ID { get; }
    
    string Number { get; set; }
    
    Guid ParentID { get; set; }
    
    Guid FormID { get; set; }
    
    string FormCode { get; set; }
    
    string FormDescription { get; set; }
    
    string Description { get; set; }
    
    string Data { get; set; }
    
    DateTime Created { get; }
    
    DateTime Started { get; set; }

    DateTime Completed { get; set; }

    DateTime Cancelled { get; set; }
}
