using System;
using System.IO;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Loads and uploads the documents of digital forms for this client, caching them per database;
/// uploads wait until the shared data connection is signed in.
/// </summary>
public class MobileDigitalFormDocumentHandler : DigitalFormDocumentHandler
{
    protected override string CachePath => Path.Combine(CoreUtils.GetPath(), ClientFactory.DatabaseID.ToString());

    protected override bool IsConnected => ViewModelBase.DataAccess.Status == ConnectionStatus.Logged_In;

    public MobileDigitalFormDocumentHandler(Action<bool> status) : base(status)
    {
    }
}
