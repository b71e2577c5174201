/*
 * Repository of digital key rows that passes the host, a filter factory and an optional file name
 * factory straight to its base.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DigitalKeyModel : CoreRepository<DigitalKeyModel, DigitalKeyShell, DigitalKey>
{
    public DigitalKeyModel(IModelHost host, Func<Filter<DigitalKey>?> filter, Func<string?>? filename)
        : base(host, filter, filename)
    {
    }
}
