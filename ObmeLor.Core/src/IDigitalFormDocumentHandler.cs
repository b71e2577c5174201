/*
 * Loads documents by Guid synchronously or asynchronously, saves byte data and returns a Guid, and
 * can be run and stopped.
 */
using System;
using System.Threading.Tasks;

namespace ObmeLor.Core;

public interface IDigitalFormDocumentHandler
{
    Task<byte[]?> LoadDocumentAsync(Guid id);
    byte[]? LoadDocument(Guid id);
    Guid SaveDocument(byte[] data);

    void Run();
    void Stop();
}
