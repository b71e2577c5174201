using System.Collections.Concurrent;
using H.Pipes;
using Newtonsoft.Json;
using ObmeLor.Formatters;
using ObmeLor.Integration.Logikal;
using PRSLogikal;
using Xunit;

namespace PRSLogikal.Tests;

public class LogikalListenerTests
{
    /// <summary>
    /// Sends requests over the pipe as the desktop does and reads the replies as it does: the
    /// design program is not here, so connecting fails and a later request finds no connection.
    /// </summary>
    [Fact]
    public async Task RequestsRoundTripThroughThePipe()
    {
        var listener = new LogikalListener { Server = new LogikalServer(0) };
        listener.Start();
        var replies = new BlockingCollection<LogikalMessage>();
        await using var client = new PipeClient<LogikalMessage>(LogikalPipe.Name(), new CoreFormatter<LogikalMessage>());
        client.MessageReceived += (o, e) => replies.Add(e.Message!);
        try
        {
            await client.ConnectAsync();

            LogikalErrorResponse Send(LogikalRequest request)
            {
                var id = Guid.NewGuid();
                client.WriteAsync(request.ToMessage(id)).Wait();
                Assert.True(replies.TryTake(out var reply, 10000));
                Assert.Equal(id, reply.ID);
                Assert.Equal(LogikalMethod.Error, reply.Method);
                return JsonConvert.DeserializeObject<LogikalErrorResponse>(reply.Payload)!;
            }

            var connect = Send(new LogikalConnectRequest(@"C:\ofcas\logikalstarter.exe"));
            Assert.Equal(LogikalStatus.CannotConnect, connect.Status);
            Assert.Contains("logikalstarter.exe", connect.Message);

            Assert.Equal(LogikalStatus.Disconnected, Send(new LogikalProjectsRequest("J1")).Status);
        }
        finally
        {
            listener.Stop();
        }
    }
}
