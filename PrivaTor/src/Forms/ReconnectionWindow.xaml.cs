/*
 * Shows the shared progress image while reconnecting. The close button sets Cancelled and calls
 * OnCancelled but leaves the window open, and a left-button drag moves the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ObmeLor.WPF;

namespace PrivaTor.Forms;

/// <summary>
/// Interaction logic for ReconnectionWindow.xaml
/// </summary>
public partial class ReconnectionWindow : Window
{
  public bool Cancelled { get; set; }
  public Action OnCancelled { get; set; }

  public ReconnectionWindow()
  {
    InitializeComponent();
    Splash.Source = Progress.DisplayImage;
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    Cancelled = true;
    // The null-conditional call lets the button work even when no callback was assigned.
    OnCancelled?.Invoke();
  }
  private void Window_MouseDown(object sender, MouseButtonEventArgs e)
  {
    // WPF's DragMove requires the left button to be down, so other buttons are ignored.
    if (e.ChangedButton == MouseButton.Left)
      DragMove();
  }
}
