/*
 * Window hosting an editor page in WebView2, loaded from the MonacoEditor folder under the
 * application's base directory. Once navigation completes, the current text is passed to the
 * page's buildEditor function. Every message the page posts back replaces Text.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Path = System.IO.Path;

// ReSharper disable InconsistentNaming

namespace ObmeLor.Wpf.DynamicGrid.Controls;

public partial class MonacoEditor: Window
{
    private const string defaultText = """
                                       function helloWorld() {\n\tconsole.log("Hello world!");\n}
                                       """;

    public string Text { get; private set; } = defaultText;
    
    private static string MonacoFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MonacoEditor");
    
    public MonacoEditor(string script)
    {
        // Replaces defaultText before the page loads, so the page is built with the caller's
        // script.
        Text = script;
        
        InitializeComponent();
        webView21.NavigationCompleted += WebView21_NavigationCompleted;
        webView21.WebMessageReceived += WebView21_WebMessageReceived;
        webView21.Source = new Uri(Path.Combine(MonacoFolder, "index.html"));
    }
    
    private void WebView21_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Serializing to JSON turns the text into a valid JavaScript string literal, escaping
        // quotes and line breaks.
        webView21.ExecuteScriptAsync($"buildEditor({JsonSerializer.Serialize(Text ?? "")});");
    }
    
    private void WebView21_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Text = e.TryGetWebMessageAsString();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Calls the page's doAction function with cursorUndo.
        webView21.ExecuteScriptAsync($"doAction(`cursorUndo`);");
    }

    private void WebView21_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    private void MonacoEditor_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        
    }
}
