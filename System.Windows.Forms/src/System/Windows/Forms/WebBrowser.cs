using System.Windows.Controls;
using vm = System.Windows.Media;

namespace System.Windows.Forms
{
  /// <summary>
  /// Represents a Windows web browser control.
  /// </summary>
  /// <remarks>
  /// <para/>Careful! Fully implements standard API but some properties are missing due to WPF limitations.
  /// </remarks>
  public class WebBrowser : Control
  {
    #region Private properties

    /// <summary>
    /// The browser is wrapped in a content control, and the wrapper is what gets placed in the
    /// layout.
    /// </summary>
    ContentControl contentControl { get; }

    #endregion

    #region Protected Properties

    /// <summary>
    /// Gets the underlying control.
    /// </summary>
    protected new System.Windows.Controls.WebBrowser control { get; }

    #endregion
    
    #region Public Properties

    /// <summary>
    /// Gets or sets the the URL that the browser displays.
    /// </summary>
    public Uri Url
    {
      get { return control.Source; }
      set { control.Source = value; }
    }

    /// <summary>
    /// Gets the HTML contents of the page.
    /// </summary>
    public string DocumentText
    {
      get 
      {        
        // The document is read as a COM object through late binding, so a missing document fails
        // at run time, not at compile time.
        dynamic doc = control.Document;
        return doc.documentElement.innerHtml.ToString(); 
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether script errors are suppressed.
    /// </summary>
    public bool ScriptErrorsSuppressed { get; set; }
    #endregion

    #region Events

    /// <summary>
    /// Occurs when a new page has been navigated to by the WebBrowser control.
    /// </summary>
    public event WebBrowserNavigatedEventHandler Navigated;

    #endregion

    #region Protected Methods

    /// <summary>
    /// Raises the Navigated event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnNavigated(WebBrowserNavigatedEventArgs e)
    {
      // The browser's COM instance is read through a non-public property, and its Silent flag
      // follows ScriptErrorsSuppressed on every navigation.
      dynamic axIWebBrowser2 = control.GetType().InvokeMember("ActiveXInstance",
        Reflection.BindingFlags.Instance | Reflection.BindingFlags.NonPublic |
        Reflection.BindingFlags.GetProperty,
        null, control, new object[] { });
      // The flag is applied before handlers run, so a handler that changes ScriptErrorsSuppressed
      // takes effect on the next navigation.
      axIWebBrowser2.Silent = ScriptErrorsSuppressed;
      Navigated?.Invoke(this, e);
    }
    #endregion

    /// <summary>
    /// Loads the specified Uri.
    /// </summary>
    /// <param name="url">The address to load.</param>
    public void Navigate(string url)
    {
      control.Navigate(url);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WebBrowser"/> class.
    /// </summary>
    public WebBrowser()
    {
      contentControl = new ContentControl();
      control = new System.Windows.Controls.WebBrowser();
      contentControl.Content = control;
      SetControl(contentControl);

      control.Navigated += (sender, e) =>
      {
        OnNavigated(new WebBrowserNavigatedEventArgs(e.Uri));
      };
    }
  }
}
