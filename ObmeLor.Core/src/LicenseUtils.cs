/*
 * Serializes license requests and license records, and encrypts or decrypts them with one shared
 * key. It also keeps price tables in process-wide dictionaries that LoadSummary replaces and Reset
 * empties, and prices a license order from those tables. Until LoadSummary runs, every fee and
 * discount lookup returns 0. LicenseMap and SaveLicenseSummary list the entity classes that
 * declare a license token.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace ObmeLor.Core;

/// <summary>
/// Holds the fields sent when asking for a license, mirroring CustomerID, Fingerprint, Path and
/// IsDynamic on LicenseData.
/// </summary>
public class LicenseRequest
{
    public Guid CustomerID { get; set; }
    public string Fingerprint { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsDynamic { get; set; }
}

public static class LicenseUtils
{
    /// <summary>
    /// Every encrypt and decrypt call here uses this key, so both requests and licenses can be read
    /// back only with the same key.
    /// </summary>
    private static readonly byte[] LicenseKey =
        Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    private static readonly Dictionary<string, double> _licensefees = new Dictionary<string, double>();
    private static readonly Dictionary<int, double> _periods = new Dictionary<int, double>();
    private static readonly Dictionary<int, double> _userDiscounts = new Dictionary<int, double>();

    /// <summary>
    /// Only CustomerID and IsDynamic carry over from the old license, and a null one gives
    /// Guid.Empty and false. The fingerprint is read from the device running this call.
    /// </summary>
    public static LicenseData RenewLicense(LicenseData? oldLicense, DateTime renewed, DateTime newExpiry, DateTime renewAvailable, string filename)
    {
        return new LicenseData
        {
            LastRenewal = renewed,
            Expiry = newExpiry,
            CustomerID = oldLicense?.CustomerID ?? Guid.Empty,
            RenewalAvailable = renewAvailable,
            Fingerprint = ObmeLor.DeviceIdentifier.DeviceID.Value(),
            Path = filename,
            IsDynamic = oldLicense?.IsDynamic ?? false
        };
    }
    
    public static string EncryptLicenseRequest(LicenseRequest request)
    {
        var serialized = Serialization.Serialize(request, false);
        return Encryption.EncryptV2(serialized, LicenseKey);
    }

    public static bool TryEncryptLicenseRequest(LicenseRequest request, [NotNullWhen(true)] out string? result,
        [NotNullWhen(false)] out string? error) {
        var serialized = Serialization.Serialize(request, false);
        return Encryption.TryEncryptV2(serialized, LicenseKey, out result, out error);
    }

    public static bool TryDecryptLicenseRequest(string data, [NotNullWhen(true)] out LicenseRequest? result, [NotNullWhen(false)] out string? error)
    {
        // A decryption failure passes the encryption layer's error through unchanged.
        if (Encryption.TryDecryptV2(data, LicenseKey, out var str, out error) == false)
        {
            result = null;
            return false;
        }
        result = Serialization.Deserialize<LicenseRequest>(str, false);
        if (result == null) {
            error = "Request deserialization failed";
            return false;
        }
        return true;
    }
    
    public static LicenseRequest DecryptLicenseRequest(string data) {
        if (TryDecryptLicenseRequest(data, out var result, out var error) == false) {
            // The error text from the Try form becomes the exception message.
            throw new Exception(error);
        }
        return result;
    }

    public static string EncryptLicense(LicenseData license)
    {
        var serialized = Serialization.Serialize(license, false);
        return Encryption.EncryptV2(serialized, LicenseKey);
    }

    public static bool TryEncryptLicense(LicenseData license, [NotNullWhen(true)] out string? result,
        [NotNullWhen(false)] out string? error) {
        var serialized = Serialization.Serialize(license, false);
        return Encryption.TryEncryptV2(serialized, LicenseKey, out result, out error);
    }

    public static bool TryDecryptLicense(string data, [NotNullWhen(true)] out LicenseData? result, [NotNullWhen(false)] out string? error)
    {
        if (Encryption.TryDecryptV2(data, LicenseKey, out var str, out error) == false)
        {
            result = null;
            return false;
        }
        // Decryption can succeed while deserialization still yields null, so both failures report
        // through the same error output.
        result = Serialization.Deserialize<LicenseData>(str, false);
        if (result == null) {
            error = "License deserialization failed";
            return false;
        }
        return true;
    }
    
    public static LicenseData DecryptLicense(string data) {
        if (TryDecryptLicense(data, out var result, out var error) == false) {
            throw new Exception(error);
        }
        return result;
    }

    public static double GetLicenseFee(string type)
    {
        // License types absent from the loaded table cost 0.
        return _licensefees.GetValueOrDefault(type, 0.0);
    }

    public static double GetLicenseFee<T>() where T : LicenseToken
    {
        // The token type's entity name is the lookup key, so the LicenseFees keys must use that
        // name.
        return GetLicenseFee(CoreUtils.EntityName(typeof(T)));
    }

    public static IEnumerable<string> LicenseTypes()
    {
        return _licensefees.Keys;
    }

    public static double GetUserDiscount(int users)
    {
        // The largest threshold not above the count applies. For example, with tiers {5: 10, 10:
        // 20}, 7 users fall in tier 5 and get 10, while 3 users match no tier and get 0.
        var levels = _userDiscounts.Keys.Where(x => x <= users).DefaultIfEmpty(-1).Max();
        if (levels == -1)
        {
            return 0;
        }

        return _userDiscounts[levels];
    }

    public static double GetTimeDiscount(int months)
    {
        // This uses the same tier rule as GetUserDiscount, applied to months.
        var levels = _periods.Keys.Where(x => x <= months).DefaultIfEmpty(-1).Max();
        if (levels == -1)
        {
            return 0;
        }

        return _periods[levels];
    }

    public static IEnumerable<int> TimeDiscountLevels()
    {
        return _periods.Keys;
    }

    public static double CalculateLicenseFee(Dictionary<string, int> licenses, int time)
    {
        var result = 0.0;
        foreach (var license in licenses.Keys)
        {
            if (_licensefees.ContainsKey(license))
            {
                result += _licensefees[license] * licenses[license];
            }
        }

        // The user tier is chosen from the largest count of any single type, and an empty order
        // gives 0. For example, fees {A: 10, B: 20}, counts {A: 3, B: 5}, a 10% tier at 5 users
        // and a 5% tier at 12 months give 130 × 0.9 × 0.95 = 111.15.
        var userDiscount = GetUserDiscount(licenses.Values.OrderBy(x => x).LastOrDefault());
        var timeDiscount = GetTimeDiscount(time);
        return result * ((100 - userDiscount) / 100) * ((100 - timeDiscount) / 100);
    }

    public static void LoadSummary(LicenseFeeResponse feeResponse)
    {
        // Clearing first means the tables hold only the latest response's entries.
        _licensefees.Clear();
        _periods.Clear();
        _userDiscounts.Clear();
        foreach (var license in feeResponse.LicenseFees)
        {
            _licensefees[license.Key] = license.Value;
        }
        foreach (var (period, discount) in feeResponse.TimeDiscounts)
        {
            _periods[period] = discount;
        }

        foreach (var (users, discount) in feeResponse.UserDiscounts)
        {
            _userDiscounts[users] = discount;
        }
    }

    public static Dictionary<Type, Type> LicenseMap()
    {
        var result = new Dictionary<Type, Type>();

        // Only concrete, non-generic subclasses of Entity are checked for a license marker.
        var entities = CoreUtils.Entities.Where(x => x.IsClass == true && x.IsGenericType == false && 
                                                     x.IsSubclassOf(typeof(Entity)));

        foreach (var entity in entities)
        {
            // If an entity implements ILicense<> more than once, only one token is kept.
            var license = entity.GetInterfaces().FirstOrDefault(x =>
                x.IsConstructedGenericType && x.GetGenericTypeDefinition() == typeof(ILicense<>));

            if (license != null)
            {
                result[entity] = license.GenericTypeArguments.FirstOrDefault()!;
            }
        }

        return result;
    }

    public static void SaveLicenseSummary(string filename)
    {

        var dependents = LicenseMap();

        List<string> lines = new()
        {
            "\"License Token\",\"Class Name\""
        };
        var summaryLines = dependents.OrderBy(x => x.Value).Select(x =>
            string.Format("\"{0}\",\"{1}\"", x.Value == null ? null : CoreUtils.GetCaption(x.Value, true), CoreUtils.EntityName(x.Value)));
        lines.AddRange(summaryLines);
        
        // Writes a quoted CSV header and then one line per license map entry, overwriting any
        // existing file.
        File.WriteAllLines(filename,lines.ToArray());
    }

    /// <summary>
    /// Empties the price tables, after which fees and discounts return 0 until the next
    /// LoadSummary.
    /// </summary>
    public static void Reset()
    {
        _licensefees.Clear();
        _periods.Clear();
        _userDiscounts.Clear();
    }
}
