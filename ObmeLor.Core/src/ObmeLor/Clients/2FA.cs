/*
 * Carries a two-factor code check between client and server: the request holds the code and
 * reports RequestMethod.Check2FA, and the response carries a single valid flag. Each binary writer
 * has the base class write its fields first and then appends its own, and each reader reads back
 * in that same order.
 */
using System.Text.Json.Serialization;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class Check2FARequest : Request, ISerializeBinary
{
    [System.Text.Json.Serialization.JsonConstructor]
    public Check2FARequest()
    {
        // Starts as an empty string, so an instance built for deserialization has a non-null Code
        // before any value is read.
        Code = "";
    }

    public Check2FARequest(string code)
    {
        Code = code;
    }

    public string Code { get; set; }
    public override RequestMethod GetMethod() => RequestMethod.Check2FA;
    
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Code);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Code = reader.ReadString();
    }
}

public class Check2FAResponse : Response, ISerializeBinary
{
    
    [System.Text.Json.Serialization.JsonConstructor]
    public Check2FAResponse() { }

    public Check2FAResponse(bool valid)
    {
        Valid = valid;
    }
    public bool Valid { get; set; }

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Valid);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Valid = reader.ReadBoolean();
    }
}
