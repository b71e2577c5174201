/*
 * Receives Sigfox platform callbacks over HTTP and turns location messages into queued GPS
 * updates. HandleAsync accepts only POST, HandlePOST routes the "sigfox" path segment, and
 * HandleSigfox decodes the payload and builds a GPSTrackerLocation. It reads the device dictionary
 * and update queue that Init copies from the properties object.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Selnoto.Classes;

using GenHTTP.Api.Protocol;

using ObmeLor.Clients;
using ObmeLor.Core;



using PRSServices;

using RequestMethod = GenHTTP.Api.Protocol.RequestMethod;

namespace PRSServer.Engines;

internal class SigfoxHandlerProperties
{
    public ConcurrentDictionary<string, Device> Devices;
    public GPSUpdateQueue Queue;

    public SigfoxHandlerProperties(ConcurrentDictionary<string, Device> devices, GPSUpdateQueue queue)
    {
        Devices = devices;
        Queue = queue;
    }
}

public class SigfoxRequest
{
    public string DeviceID { get; set; }
    public string MessageID { get; set; }

    public long TimeStamp { get; set; }

    public string Payload { get; set; }
}

internal class SigfoxHandler: Handler<SigfoxHandlerProperties>
{
    private ConcurrentDictionary<string, Device> Devices;
    GPSUpdateQueue Queue;
    
    private IResponseBuilder HandleSigfox(IRequest request)
    {
        if (request.Content == null)
        {
            return request.Respond().Status(ResponseStatus.BadRequest);
        }

        var sigfoxRequest = Serialization.Deserialize<SigfoxRequest>(request.Content);

        GPSTrackerLocation location = new GPSTrackerLocation();

        SigfoxBase message;
        try
        {
            message = SigfoxFactory.Parse(sigfoxRequest.Payload);
        }
        catch (Exception exception)
        {
            Logger.Send(LogType.Information, "", CoreUtils.FormatException(exception));
            return request.Respond().Status(ResponseStatus.BadRequest);
        }

        // Any decoded message type other than a location is logged by its short type name and
        // rejected with BadRequest.
        if (message is not SigfoxLocation sigfoxLocation)
        {
            Logger.Send(
                LogType.Information, 
                "",
                $"- Skipping {CoreUtils.EntityName(message.GetType()).Split('.').Last()} ({sigfoxRequest.Payload})"
            );
            return request.Respond().Status(ResponseStatus.BadRequest);
        }
        
        // The indexer throws for a device ID that is not in the dictionary. HandleAsync catches
        // that exception and answers InternalServerError.
        Device d = Devices[sigfoxRequest.DeviceID];

        location.DeviceID = sigfoxRequest.DeviceID;
        
        location.Location.Latitude = sigfoxLocation.Latitude;
        location.Location.Longitude = sigfoxLocation.Longitude;
        // A positive TimeStamp is read as seconds after 1970-01-01 and then shifted by the current
        // local UTC offset. For example, 3600 under a +8h offset gives 1970-01-01 09:00. Zero or a
        // negative value uses DateTime.Now.
        location.Location.Timestamp = sigfoxRequest.TimeStamp <= 0 ? DateTime.Now : new DateTime(1970, 1, 1).AddSeconds(sigfoxRequest.TimeStamp).Add(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
        
        location.Speed = sigfoxLocation.Speed;
        // The raw battery reading is converted by the device record, not copied directly.
        location.BatteryLevel = d.CalculateBatteryLevel(sigfoxLocation.BatteryLevel);
        location.InTrip = sigfoxLocation.InTrip;
        location.LastFixFailed = sigfoxLocation.LastFixFailed;
        
        Logger.Send(LogType.Information, "", $"Sigfox ({location.DeviceID}) Lat: {sigfoxLocation.Latitude}, Long: {sigfoxLocation.Longitude}");

        Queue.QueueUpdate("Updated by Sigfox Platform", location);

        return request.Respond().Status(ResponseStatus.OK);
    }


    private IResponseBuilder HandlePOST(IRequest request)
    {
        var path = request.Target.GetRemaining();
        // With no remaining path segment there is nothing to route, so the answer is NotFound.
        if (path.Parts.Count == 0)
        {
            return request.Respond().Status(ResponseStatus.NotFound);
        }

        if (path.Parts[0].Value == "sigfox")
        {
            return HandleSigfox(request);
        }

        return request.Respond().Status(ResponseStatus.NotFound);
    }

    /// <summary>
    /// Every exception raised while handling is logged by its message and becomes a 500 response,
    /// so no failure leaves this method.
    /// </summary>
    public override ValueTask<IResponse> HandleAsync(IRequest request)
    {
        try
        {
            if (request.Method.KnownMethod == RequestMethod.POST)
            {
                return new ValueTask<IResponse>(HandlePOST(request).Build());
            }

            Logger.Send(LogType.Error, ClientFactory.UserID, $"Request method {request.Method.RawMethod} unknown");
            return new ValueTask<IResponse>(request.Respond()
                .Status(ResponseStatus.MethodNotAllowed)
                .Build());
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID, ex.Message);
            return new ValueTask<IResponse>(request.Respond().Status(ResponseStatus.InternalServerError).Build());
        }
    }

    /// <summary>
    /// Devices and Queue are assigned only here, so this must run before any request is handled.
    /// </summary>
    public override void Init(SigfoxHandlerProperties properties)
    {
        this.Devices = properties.Devices;
        this.Queue = properties.Queue;
    }
}
