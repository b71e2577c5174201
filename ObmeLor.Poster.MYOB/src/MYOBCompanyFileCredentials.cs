using ObmeLor.Core;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// The company file login asked for before the first post.
/// </summary>
public class MYOBCompanyFileCredentials : BaseObject
{
    [EditorSequence(1)]
    [TextBoxEditor]
    public string UserID { get; set; } = "";

    [EditorSequence(2)]
    [PasswordEditor('#', ViewButtonVisible = true)]
    public string Password { get; set; } = "";

    [EditorSequence(3)]
    [CheckBoxEditor]
    public bool NoCredentials { get; set; }
}
