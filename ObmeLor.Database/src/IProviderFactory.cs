/*
 * Configures a URL and entity Types, starts, and creates IProvider instances bound to a supplied
 * Logger.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Database;

public interface IProviderFactory
{
    string? URL { get; set; }
    Type[] Types { get; set; }

    void ForceRecreateViews();

    void Start();
    
    IProvider NewProvider(Logger logger);
}
