/*
 * Carries a fee query keyed by registration and the price tables returned for it. The response
 * dictionaries start empty and are copied into LicenseUtils by LoadSummary.
 */
namespace ObmeLor.Core;

public class LicenseFeeRequest
{
    public Guid RegistrationID { get; set; }
}

public class LicenseFeeResponse
{
    public LicenseFeeResponse()
    {
        LicenseFees = new Dictionary<string, double>();
        TimeDiscounts = new Dictionary<int, double>();
        UserDiscounts = new Dictionary<int, double>();
    }

    /// <summary>
    /// Keys are license type names, matched by GetLicenseFee.
    /// </summary>
    public Dictionary<string, double> LicenseFees { get; set; }
    /// <summary>
    /// Keys are month thresholds and values are percentage discounts, read by GetTimeDiscount.
    /// </summary>
    public Dictionary<int, double> TimeDiscounts { get; set; }
    /// <summary>
    /// Keys are user-count thresholds and values are percentage discounts, read by GetUserDiscount.
    /// </summary>
    public Dictionary<int, double> UserDiscounts { get; set; }
}
