/*
 * Shows the about dialog: on load it fills in the version, an optional version tag and, for a
 * logged-in account, the user name. It closes through the OK button or Escape and reports which
 * one through Result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Dorriro.Properties;
using DorriRo_SDK;


namespace Dorriro
{
  public partial class AboutBox : Window
  {
    private string content;
    private string title;
    /// <summary>
    /// Stays at its default, MessageBoxResult.None, if the window is closed by any route other than
    /// OK or Escape.
    /// </summary>
    private MessageBoxResult result;

    public AboutBox()
    {
      InitializeComponent();
    }
    
    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      result = MessageBoxResult.OK;

      this.Close();
    }

    public System.Windows.MessageBoxResult Result
    {
      get
      {
        return result;
      }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      txtVersion.Text = "Version " + AutoUpdate.GetCurrentVersion();

      App app = Application.Current as App;
      if (app.VersionTag != "")
      {
        txtVersion.Text += " (" + app.VersionTag + ")";
      }

      // A status of 1 or more counts as logged in; otherwise txtAccount is left as it is.
      if (Account.Instance.Status >= 1)
      {
        txtAccount.Visibility = System.Windows.Visibility.Visible;
        txtAccount.Text = "Logged in as " + Account.Instance.UserName;
      }
    }

    private void Rectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      this.DragMove();
    }

    /// <summary>
    /// Handled in the preview phase, so Escape closes the dialog even when a child control has
    /// focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        result = MessageBoxResult.Cancel;
        this.Close();
      }
    }
  }
}
