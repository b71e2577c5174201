/*
 * Holds license registration and renewal data: the company and card entities carry editor
 * attributes that lay out their fields. LicenseRenewalRequest bundles company details, the old
 * license, tracking items and amounts, and LicenseRenewalResult returns the new license text.
 */
using ObmeLor.Core;

namespace PRS.Shared;

public class LicenseRegistrationCompanyDetails : EnclosedEntity
{


    [TextBoxEditor]
    [EditorSequence(1)]
    public string? CompanyName { get; set; }

    [CodeEditor(Editable = Editable.Enabled)]
    [EditorSequence(2)]
    public string? ABN { get; set; }

    [TextBoxEditor]
    [EditorSequence(3)]
    public string? Telephone { get; set; }

    [TextBoxEditor]
    [EditorSequence(4)]
    public string? Email { get; set; }

    /// <summary>
    /// The nullable backing field is passed by reference to InitializeField, so the getter exposes
    /// a non-null Address; both addresses use sequence 1, each within its own group caption.
    /// </summary>
    private Address? _postalAddress;
    [EditorSequence("Post To", 1)]
    [Caption("")]
    public Address PostalAddress => InitializeField(ref _postalAddress);

    private Address? _deliveryAddress;
    [EditorSequence("Deliver To", 1)]
    [Caption("")]
    public Address DeliveryAddress => InitializeField(ref _deliveryAddress);
}

public class LicenseRegistrationCardDetails : EnclosedEntity
{
    [TextBoxEditor]
    [EditorSequence("Credit Card", 1)]
    public string? CardNumber { get; set; }

    /// <summary>
    /// Lookup keys are the two-digit codes "01" to "12", each shown with its month name.
    /// </summary>
    private class CreditCardMonthGenerator : LookupGenerator<object>
    {
        public CreditCardMonthGenerator(object?[] items) : base(items)
        {
            AddValue("01", "January");
            AddValue("02", "February");
            AddValue("03", "March");
            AddValue("04", "April");
            AddValue("05", "May");
            AddValue("06", "June");
            AddValue("07", "July");
            AddValue("08", "August");
            AddValue("09", "September");
            AddValue("10", "October");
            AddValue("11", "November");
            AddValue("12", "December");
        }
    }

    private class CreditCardYearGenerator : LookupGenerator<object>
    {
        public CreditCardYearGenerator(object?[] items) : base(items)
        {
            // Builds ten entries from the current year at construction time; if Today.Year is Y,
            // the list runs Y through Y+9, with the same text as key and display.
            for (var i = 0; i < 10; i++)
            {
                var year = DateTime.Today.Year + i;
                AddValue(year.ToString(), year.ToString());
            }
        }
    }

    [ComboLookupEditor(typeof(CreditCardMonthGenerator))]
    [EditorSequence("Credit Card", 2)]
    public string? Month { get; set; }

    [ComboLookupEditor(typeof(CreditCardYearGenerator))]
    [EditorSequence("Credit Card", 3)]
    public string? Year { get; set; }

    [PasswordEditor('#')]
    [EditorSequence("Credit Card", 4)]
    public string? Cvv { get; set; }
}

public class LicenseRenewalRequest : BaseObject
{
    /// <summary>
    /// Company starts as a new instance, so callers can fill it without a null check; OldLicense
    /// and LicenseTracking stay null until set.
    /// </summary>
    public LicenseRegistrationCompanyDetails Company { get; set; } = new LicenseRegistrationCompanyDetails();
    public LicenseData? OldLicense { get; set; }
    public string Fingerprint { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime DateRenewed { get; set; }
    public string TransactionID { get; set; } = "";
    
    public DateTime NewExpiry { get; set; }
    public LicenseTrackingItem[]? LicenseTracking { get; set; }
    public double Gross { get; set; }
    public double Discount { get; set; }
    public double Net { get; set; }
}

public class LicenseRenewalResult
{
    public LicenseRenewalResult()
    {
    }

    public string? License { get; set; }
}
