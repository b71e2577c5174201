/*
 * Holds the company and card details for a license registration, raising property changes through
 * SetProperty.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Shared;

namespace PRSServer.Forms.DatabaseLicense;

public class LicenseRegistrationDetails: BaseObject, ILocalConfigurationSettings
{
    
    private LicenseRegistrationCompanyDetails _company;
    public LicenseRegistrationCompanyDetails Company
    {
        get => _company;
        set => SetProperty(ref _company, value);
    }
    
    private LicenseRegistrationCardDetails _card;
    public LicenseRegistrationCardDetails Card
    {
        get => _card;
        set => SetProperty(ref _card, value);
    }

    /// <summary>
    /// Both parts are created at once, so nested Company and Card properties can be reached without
    /// a null check.
    /// </summary>
    public LicenseRegistrationDetails()
    {
        Company = new();
        Card = new();
    }
}
