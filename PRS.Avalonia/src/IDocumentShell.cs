/*
 * Read-only view of a document: owning entity, identity, file name and optional thumbnail bytes.
 */
using System;

namespace PRS.Avalonia;

public interface IDocumentShell
{
    public Guid EntityID { get; }
    public Guid ID { get; }
    
    public string FileName { get; }
    
    public byte[]? Thumbnail { get; }
}
