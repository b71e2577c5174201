/*
 * Repository of MeetingItemDocument records, built from only a host and filter, both passed
 * straight to CoreRepository.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingItemDocumentModel : CoreRepository<MeetingItemDocumentModel, MeetingItemDocumentShell, MeetingItemDocument>
{
    public MeetingItemDocumentModel(IModelHost host, System.Func<Filter<MeetingItemDocument>> filter) : base(host, filter)
    {
    }
}
