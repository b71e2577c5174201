/*
 * A user control that lists documents from a bound repository and adds new images to it. Clicking
 * a document opens the document page for that document's ID. AddImage gets an image through
 * MobileDocument.From, renames it with a timestamp, and creates a shell from the repository. It
 * then lets the caller adjust the shell, and saves it with a thumbnail under a progress dialog.
 * Any failure is logged and shown to the user, and the method returns false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using PRS.Avalonia.Components.ListView;
using BRIVOTO.Avalonia.Components;

namespace PRS.Avalonia.Components;

public partial class DocumentList : UserControl
{
    /// <summary>
    /// A styled property, so it can be set by binding; AddImage returns false at once while it is
    /// null.
    /// </summary>
    public static readonly StyledProperty<ICoreRepository?> RepositoryProperty = AvaloniaProperty.Register<DocumentList, ICoreRepository?>(nameof(Repository));
    public ICoreRepository? Repository
    {
        get => GetValue(RepositoryProperty);
        set => SetValue(RepositoryProperty, value);
    }

    /// <summary>
    /// Both visibility flags default to false.
    /// </summary>
    public static readonly StyledProperty<bool> SearchVisibleProperty = AvaloniaProperty.Register<DocumentList, bool>(nameof(SearchVisible), false);
    public bool SearchVisible
    {
        get => GetValue(SearchVisibleProperty);
        set => SetValue(SearchVisibleProperty, value);
    }
    
    public static readonly StyledProperty<bool> RefreshVisibleProperty = AvaloniaProperty.Register<DocumentList, bool>(nameof(RefreshVisible), false);
    public bool RefreshVisible
    {
        get => GetValue(RefreshVisibleProperty);
        set => SetValue(RefreshVisibleProperty, value);
    }
    
    static DocumentList()
    {
        // A class handler, so Repository_Changed runs for every DocumentList instance whenever
        // Repository changes.
        RepositoryProperty.Changed.AddClassHandler<DocumentList>(Repository_Changed);
    }
    
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
    }

    private static void Repository_Changed(DocumentList list, AvaloniaPropertyChangedEventArgs args)
    {
        
    }
    
    public DocumentList()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// The RelayCommand generator exposes this method as a bindable command that receives the
    /// clicked shell.
    /// </summary>
    [RelayCommand]
    private void DocumentClicked(IEntityDocumentShell shell)
    {
        // The initialiser copies the shell's DocumentID onto the new page's view model.
        Navigation.Navigate<DocumentPageViewModel>(x =>
        {
            x.DocumentID = shell.DocumentID;
        });   
    }

    /// <summary>
    /// Returns true only when an image was obtained and saved; TShell must match what
    /// Repository.AddItem returns.
    /// </summary>
    public async Task<bool> AddImage<T, TOptions, TShell>(TOptions options, Func<TShell, Task<bool>>? customiseShell = null)
        where T: MobileDocumentSource
        where TOptions : MobileImageOptions<T>
        where TShell : class, IEntityDocumentShell
    {
        if (Repository is null)
            return false;
        
        MobileDocument? file = null;
        // If getting the file fails, the error is shown, file stays null, and the method falls
        // through to return false.
        try
        {
            file = await MobileDocument.From<T>(App.TopLevel, options);
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, "");
            await MessageDialog.ShowError(ex);
        }

        try
        {
            // Null or zero-length data saves nothing.
            if (file?.Data is not null && file.Data.Length > 0)
            {
                var extension = Path.GetExtension(file.FileName);
                
                // The name becomes the local time as "yyyy-MM-dd HH:mm:ss" plus the original
                // extension, such as ".jpg".
                file.FileName = Path.ChangeExtension(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), extension);

                // A shell of another type gives null, which throws and is caught below.
                var shell = Repository.AddItem() as TShell;

                if (shell == null)
                    throw new Exception("Repository is not of correct type");
                
                // The caller's hook can veto the save by returning false.
                if (customiseShell is not null && !await customiseShell(shell))
                    return false;
                
                await ProgressDialog.Execute("Saving Image", () =>
                {
                    // The thumbnail is limited to 256 by 256.
                    shell.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(file.Data, 256, 256);
                    shell.FileName = file.FileName;
                    EntityDocumentUtils.SaveDocument(file, () => shell, "Created on Mobile Device");
                });

                return true;
            }
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, "");
            await MessageDialog.ShowError(ex);
        }

        return false;
    }
}
