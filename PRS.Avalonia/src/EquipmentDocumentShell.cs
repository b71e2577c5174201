/*
 * Binds equipment documents to the generic entity document shell through equipment and its link.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Avalonia;

#nullable enable

namespace PRS.Avalonia;

public class EquipmentDocumentShell : EntityDocumentShell<EquipmentDocumentModel, Equipment, EquipmentLink, EquipmentDocument>
{
}
