/*
 * Holds the license record that LicenseUtils builds, serializes and encrypts. It carries renewal
 * and expiry dates, the customer, the device fingerprint, a path and a dynamic flag. Dates start
 * at DateTime.MinValue and the Guids start empty until RenewLicense or deserialization fills them.
 * Each setter goes through SetProperty, as the other BaseObject types do.
 */
using DeviceId;

namespace ObmeLor.Core;

public class LicenseData : BaseObject
{
    private DateTime LastRenewal_ = DateTime.MinValue;
    
    public DateTime LastRenewal
    {
        get => LastRenewal_;
        set => SetProperty(ref LastRenewal_, value);
    }

    private DateTime RenewalAvailable_ = DateTime.MinValue;
    
    public DateTime RenewalAvailable
    {
        get => RenewalAvailable_;
        set => SetProperty(ref RenewalAvailable_, value);
    }

    private DateTime Expiry_ = DateTime.MinValue;
    
    public DateTime Expiry
    {
        get => Expiry_;
        set => SetProperty(ref Expiry_, value);
    }

    private Guid CustomerID_ = Guid.Empty;
    
    public Guid CustomerID
    {
        get => CustomerID_;
        set => SetProperty(ref CustomerID_, value);
    }
    
    private Guid[] UserTrackingItems_ = Array.Empty<Guid>();
    public Guid[] UserTrackingItems
    {
        get => UserTrackingItems_;
        // Replacing the array goes through SetProperty, but changing an element of the existing
        // array does not.
        set => SetProperty(ref UserTrackingItems_, value);
    }

    private string Fingerprint_ = "";
    /// <summary>
    /// The device that the license is locked on
    /// </summary>
    public string Fingerprint
    {
        get => Fingerprint_;
        // LicenseUtils.RenewLicense fills this from the current device's identifier.
        set => SetProperty(ref Fingerprint_, value);
    }

    private string Path_ = "";
    public string Path
    {
        get => Path_;
        // RenewLicense sets this to the filename it is given.
        set => SetProperty(ref Path_, value);
    }

    private bool IsDynamic_ = false;
    public bool IsDynamic
    {
        get => IsDynamic_;
        set => SetProperty(ref IsDynamic_, value);
    }
    
}
