using System;
using ObmeLor.Core;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// The MYOB company file chosen for posting; Guid.Empty until one is picked.
/// </summary>
public class MYOBCompanyFile : EnclosedEntity
{
    public Guid ID { get; set; }

    public string Name { get; set; } = "";
}

/// <summary>
/// Shows the chosen company file's name, with a button that picks another from MYOB.
/// </summary>
public class MYOBCompanyFileEditor : BaseEditor
{
    protected override BaseEditor DoClone() => new MYOBCompanyFileEditor();
}
