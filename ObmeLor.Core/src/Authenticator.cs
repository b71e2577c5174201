/*
 * Produces and checks six-digit time-based one-time codes from a secret key. Unix time is cut into
 * 30-second steps, the step number is hashed with HMAC-SHA1, and four bytes picked from the hash
 * become the code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace ObmeLor.Core;

public static class Authenticator
{
    
    private static byte[] FromHexString(string hex)
    {
        if (hex.Length % 2 == 1)
            throw new Exception("The binary key cannot have an odd number of digits");

        byte[] arr = new byte[hex.Length >> 1];

        for (int i = 0; i < hex.Length >> 1; ++i)
        {
            arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
        }

        return arr;
    }
        
    public static int GetHexVal(char hex)
    {
        int val = hex;
        // Maps by ASCII range: '7' gives 55-48=7, 'C' gives 67-55=12, 'c' gives 99-87=12.
        return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
    }

    // Generates Google Authenticator Code
    public static readonly int CODE_LENGTH = 6;
    private static readonly int CODE_MODULO = (int)Math.Pow(10, CODE_LENGTH);
    
    public static string GenerateGoogleAuthenticatorCode(byte[] key)
        => GenerateGoogleAuthenticatorCode(DateTimeOffset.Now.ToUnixTimeSeconds(), key);
    
    private static string GenerateGoogleAuthenticatorCode(long time, byte[] key)
    {
        // At time 95 the step is 3, padded to 0000000000000003, giving an eight-byte big-endian
        // message.
        long timeStep = time / 30L;
        string hexTime = timeStep.ToString("x");
        if (hexTime.Length < 16)
        {
            hexTime = hexTime.PadLeft(16, '0');
        }
        byte[] timeBytes = FromHexString(hexTime);
        var hmacSHA1 = new HMACSHA1(key);
        byte[] hashResult = hmacSHA1.ComputeHash(timeBytes);
        // The low nibble picks an offset from 0 to 15, so four bytes stay inside the 20-byte hash;
        // they are read big-endian, the sign bit is masked, and the value modulo 10^6 is
        // zero-padded.
        int offset = hashResult.Last() & 0xf;
        byte[] cTime = new byte[4];
        System.Buffer.BlockCopy(hashResult, offset, cTime, 0, 4);
        if (BitConverter.IsLittleEndian)
        {
            System.Array.Reverse((Array)cTime);
        }
        return ((BitConverter.ToInt32(cTime, 0) & int.MaxValue) % CODE_MODULO).ToString().PadLeft(CODE_LENGTH, '0');
    }
    
    public static bool CheckAuthenticationCode(byte[] key, string code)
    {
        long now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // Runs twice, for now-30 and now, so the previous step's code is also accepted.
        for (long time = now - 30; time <=  now; time += 30)
        {
            if (GenerateGoogleAuthenticatorCode(time, key) == code)
                return true;
        }
                
        return false;
    }

}
