/*
 * Declares the equipment-document repository, a plain subclass that passes its host, filter
 * delegate and optional file name unchanged to the shared base repository.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository for documents attached to equipment.
/// </summary>
public class EquipmentDocumentModel : CoreRepository<EquipmentDocumentModel, EquipmentDocumentShell, EquipmentDocument>
{
    public EquipmentDocumentModel(IModelHost host, Func<Filter<EquipmentDocument>?> filter, Func<string?>? filename = null)
        : base(host, filter, filename)
    {
    }
}
