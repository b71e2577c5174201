/*
 * Defines a GPS status set and a contract for objects decoded from and encoded to bytes.
 */
namespace ObmeLor.DigitalMatter;

public enum GPSStatus
{
    Valid, ThreeDimensional, NoSignal
}

public interface IDMObject
{
    void Decode(byte[] data);
    byte[] EncodeArray();
}
