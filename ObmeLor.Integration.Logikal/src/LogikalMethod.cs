namespace ObmeLor.Integration.Logikal;

/// <summary>
/// The values go on the wire as Int32, so both ends must keep the numbers stable. Teardown sits at
/// 998 and 999, leaving room for new operations.
/// </summary>
public enum LogikalMethod
{
    // Utilities
    Error = -1,

    // Initialization Phase
    Initialize = 0,
    Connect = 1,
    Login = 2,

    // Navigation and Read-Only Operations
    ProjectCentres = 3,
    Projects = 4,
    Project = 5,
    Phases = 6,
    
    // Quoting
    ElevationSummary = 7,
    Elevations = ElevationSummary,
    
    // Exporting
    BOM = 8,
    BillOfMaterial = BOM,
    ElevationDetail = 9,

    // Tear-Down Phase
    Logout = 998,
    Disconnect = 999,
}
