/*
 * Saved custom dashboard: an ID, name and group, with its layout held as a string that has no
 * editor.
 */
using System;
using ObmeLor.Core;

namespace PrivaTor;

public class CustomDashboardDefinition : BaseObject
{
    public Guid ID { get; set; }
    
    public string Name { get; set; }
    
    public string Group { get; set; }
    
    [NullEditor]
    public string Layout { get; set; }
}
