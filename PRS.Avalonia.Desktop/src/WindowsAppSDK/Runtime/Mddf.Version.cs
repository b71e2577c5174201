/*
 * Holds the runtime package version 7000.617.2103.0 as separate parts, as one packed 64-bit value
 * and as a dotted string.
 */
namespace Microsoft.WindowsAppSDK.Runtime;

using Microsoft.WindowsAppSDK.Runtime.Packages;

internal class Version
{
    internal const ushort Major = 7000;

    internal const ushort Minor = 617;

    internal const ushort Build = 2103;

    internal const ushort Revision = 0;

    /// <summary>
    /// Each part takes 16 bits, highest first: 0x1B58 is 7000, 0x0269 is 617, 0x0837 is 2103, then
    /// 0.
    /// </summary>
    internal const ulong UInt64 = 0x1B58_0269_0837_0000;

    internal const string DotQuadString = "7000.617.2103.0";
}
