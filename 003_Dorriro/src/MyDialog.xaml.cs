/*
 * Custom message box used in place of MessageBox. The static ShowDialog translates the title and
 * message for app.Language and makes the window modal to the owner. Once the window closes, it
 * returns the Result recorded by whichever button or key closed it. The constructor chooses the
 * visible buttons and stores the text, which Window_Loaded copies into the text blocks; it takes
 * content before title, the reverse of ShowDialog.
 */
#region Header

using System.Windows;
using System.Windows.Input;
using SeldaDex;

#endregion

namespace Dorriro
{
    /// <summary>
    ///     MyDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MyDialog : Window
    {
        private readonly App app = (App) Application.Current;
        private readonly string content;
        private readonly string title;
        /// <summary>
        /// Stays MessageBoxResult.None, the enum default, if the window closes without a button
        /// click or Escape.
        /// </summary>
        private MessageBoxResult result;

        public MyDialog(string content, string title, MessageBoxButton button)
        {
            InitializeComponent();
            // AllowsTransparency must be set before the window is shown, so the opaque fallback is
            // applied here, with a 1-pixel shadow margin.
            if (!app.UseTransparentWin)
            {
                AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);
            }

            // Each button set shows only its own buttons.
            if (button == MessageBoxButton.OK)
            {
                btnYes.Visibility = Visibility.Collapsed;
                btnNo.Visibility = Visibility.Collapsed;
                btnCancel.Visibility = Visibility.Collapsed;
                btnOK.Visibility = Visibility.Visible;
            }
            else if (button == MessageBoxButton.YesNo)
            {
                btnYes.Visibility = Visibility.Visible;
                btnNo.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Collapsed;
                btnOK.Visibility = Visibility.Collapsed;
            }
            else if (button == MessageBoxButton.YesNoCancel)
            {
                btnYes.Visibility = Visibility.Visible;
                btnNo.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Visible;
                btnOK.Visibility = Visibility.Collapsed;
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                btnYes.Visibility = Visibility.Collapsed;
                btnNo.Visibility = Visibility.Collapsed;
                btnCancel.Visibility = Visibility.Visible;
                btnOK.Visibility = Visibility.Visible;
            }

            this.content = content;
            this.title = title;

            Title = title;

            LocalizeUI();
        }

        public MessageBoxResult Result
        {
            get { return result; }
        }

        /// <summary>
        /// Only the button labels are translated here; the title and message must already be
        /// translated, as ShowDialog does, or they appear as passed.
        /// </summary>
        private void LocalizeUI()
        {
            btnYes.Content = Localize.Instance.Translate("Yes", app.Language);
            btnNo.Content = Localize.Instance.Translate("No", app.Language);
            btnOK.Content = Localize.Instance.Translate("OK", app.Language);
            btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);

            var fontName = app.DefaultFontName;
            btnYes.FontFamily = new System.Windows.Media.FontFamily(fontName);
            btnNo.FontFamily = new System.Windows.Media.FontFamily(fontName);
            btnOK.FontFamily = new System.Windows.Media.FontFamily(fontName);
            btnCancel.FontFamily = new System.Windows.Media.FontFamily(fontName);
            txtContent.FontFamily = new System.Windows.Media.FontFamily(fontName);
            txtTitle.FontFamily = new System.Windows.Media.FontFamily(fontName);
        }

        /// <summary>
        /// Each button records its result and closes directly rather than setting DialogResult, so
        /// callers read Result instead of the Window.ShowDialog return value.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Cancel;
            Close();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.Yes;
            Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            result = MessageBoxResult.No;
            Close();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtContent.Text = content;
            txtTitle.Text = title;
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape reports Cancel even when only the OK button is shown.
            if (e.Key == Key.Escape)
            {
                result = MessageBoxResult.Cancel;
                this.Close();
            }
        }

        /// <summary>
        /// Example: ShowDialog("Sign in", msg, MessageBoxButton.OK, this) blocks until OK or Escape
        /// and returns OK or Cancel respectively.
        /// </summary>
        public static MessageBoxResult ShowDialog(string title, string msg, MessageBoxButton btns, Window owner)
        {
            var app = (App) Application.Current;
            var msgBox = new MyDialog(Localize.Instance.Translate(msg, app.Language),
                                      Localize.Instance.Translate(title, app.Language), btns);
            msgBox.Owner = owner;
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
