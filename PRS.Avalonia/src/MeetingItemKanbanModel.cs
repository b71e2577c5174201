/*
 * Repository of MeetingItemKanban records that forwards its host and filter to CoreRepository and
 * adds nothing else.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class MeetingItemKanbanModel : CoreRepository<MeetingItemKanbanModel, MeetingItemKanbanShell, MeetingItemKanban>
{
    public MeetingItemKanbanModel(IModelHost host, System.Func<Filter<MeetingItemKanban>> filter) : base(host, filter)
    {
    }
}
