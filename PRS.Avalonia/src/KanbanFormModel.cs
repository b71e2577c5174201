/*
 * Form instance repository for kanban forms.
 */
using System;
using System.Linq;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class KanbanFormModel : DigitalFormInstanceModel<KanbanFormModel, KanbanFormShell, KanbanForm>
{
    public KanbanFormModel(IModelHost host, Func<Filter<KanbanForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Builds a new array on each read, holding only the items that implement
    /// IDigitalFormInstanceShell.
    /// </summary>
    public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();
    
}
