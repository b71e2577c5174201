/*
 * Attribute that gives an editor a position number and the page it belongs to; the one-argument
 * form uses an empty page name.
 */
using System;

namespace ObmeLor.Core;

public class EditorSequence : Attribute
{
    
    public EditorSequence(int sequence) : this("", sequence)
    {
        
    }
    
    public EditorSequence(string page, int sequence)
    {
        Sequence = sequence;
        Page = page;
    }

    [NullEditor]
    public int Sequence { get; set; }
    
    [NullEditor]
    public string Page { get; set; }
}
