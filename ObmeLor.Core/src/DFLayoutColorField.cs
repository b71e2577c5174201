/*
 * Declares a colour form field that adds no members of its own.
 */
namespace ObmeLor.Core;

public class DFLayoutColorField : DFLayoutField<DFLayoutColorFieldProperties>
{
}
