/*
 * Holds the settings the MYOB posters read. The global settings carry the company file, its login,
 * a no-credentials switch and a default tax code, while the per-type settings supply an empty
 * default script. Each setter returns early on an unchanged value and otherwise reports the before
 * and after values through OnPropertyChanged. DoPropertyChanged clears the stored login whenever
 * no credentials are selected.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Poster.MYOB;

public class MYOBGlobalPosterSettings : GlobalPosterSettings
{
    private MYOBCompanyFile? _companyFile;

    [EditorSequence(1)]
    [MYOBCompanyFileEditor]
    public MYOBCompanyFile? CompanyFile
    {
        // The setter reads through this getter for its before and after values, so the values it
        // reports match what callers see.
        get => InitializeField(ref _companyFile);
        set
        {
            // object.Equals handles null on either side, so setting null twice raises no change.
            if (Equals(_companyFile, value))
                return;
            var before = CompanyFile;
            _companyFile = value;
            var after = CompanyFile;
            OnPropertyChanged(nameof(CompanyFile), before, after);
        }
    }

    [EditorSequence(2)]
    [TextBoxEditor]
    public string CompanyFileUserID
    {
        get;
        set
        {
            // The comparison is ordinal, so a change of letter case alone still counts as a change
            // and is reported.
            if (string.Equals(field, value, StringComparison.Ordinal))
                return;
            var before = CompanyFileUserID;
            field = value;
            var after = CompanyFileUserID;
            OnPropertyChanged(nameof(CompanyFileUserID), before, after);
        }
    }

    [EditorSequence(3)]
    [PasswordEditor('#', ViewButtonVisible = true)]
    public string CompanyFilePassword
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
                return;
            var before = CompanyFilePassword;
            field = value;
            var after = CompanyFilePassword;
            OnPropertyChanged(nameof(CompanyFilePassword), before, after);
        }
    }

    [EditorSequence(4)]
    [CheckBoxEditor]
    public bool NoCredentials
    {
        get;
        set
        {
            if (field == value)
                return;
            var before = NoCredentials;
            field = value;
            var after = NoCredentials;
            OnPropertyChanged(nameof(NoCredentials), before, after);
        }
    }
    
    [TextBoxEditor(ToolTip = "The MYOB tax code which should be used for global supplier tax codes, customer tax codes, freight tax codes, etc.")]
    public string DefaultTaxCode
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
                return;
            var before = DefaultTaxCode;
            field = value;
            var after = DefaultTaxCode;
            OnPropertyChanged(nameof(DefaultTaxCode), before, after);
        }
    }

    protected override void DoPropertyChanged(string name, object? before, object? after)
    {
        base.DoPropertyChanged(name, before, after);
        
        // Ticking NoCredentials blanks the user ID and password, and each raises its own change.
        // Unticking leaves them empty rather than bringing back the old values.
        if(name == nameof(NoCredentials) && NoCredentials)
        {
            CompanyFileUserID = "";
            CompanyFilePassword = "";
        }
    }
}

public class MYOBPosterSettings : PosterSettings
{
    public override string DefaultScript(Type TPostable)
    {
        return "";
    }
}
