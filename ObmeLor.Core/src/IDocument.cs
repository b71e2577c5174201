/*
 * An entity with a file name and a time stamp.
 */
using System;

namespace ObmeLor.Core;

public interface IDocument : IEntity
{
    string FileName { get; set; }
    DateTime TimeStamp { get; set; }
}
