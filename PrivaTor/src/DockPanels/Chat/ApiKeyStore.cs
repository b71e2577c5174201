using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrivaTor.DockPanels.Chat;

/// <summary>
/// The developer API keys of the chat engines, one per provider, kept in one file encrypted with
/// DPAPI for the current Windows user.
/// </summary>
public static class ApiKeyStore
{
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrivaTor",
            "ai-keys.dat");

    public static string? Load(string providerKey) =>
        Read().TryGetValue(providerKey, out var key) && !string.IsNullOrEmpty(key) ? key : null;

    /// <summary>A blank key removes the provider's entry.</summary>
    public static void Save(string providerKey, string apiKey)
    {
        var keys = Read();
        if (string.IsNullOrWhiteSpace(apiKey))
            keys.Remove(providerKey);
        else
            keys[providerKey] = apiKey;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(keys));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    }

    private static Dictionary<string, string> Read()
    {
        if (!File.Exists(FilePath))
            return new Dictionary<string, string>();
        try
        {
            var data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(data)) ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new ApiKeyStoreUnreadableException(FilePath, ex);
        }
    }
}

/// <summary>The key file exists but this Windows user cannot decrypt or read it.</summary>
public class ApiKeyStoreUnreadableException(string path, Exception inner)
    : Exception($"The saved API keys in '{path}' cannot be read by this Windows user. Delete the file and enter the key again.", inner);
