/*
 * Modal dialog that asks for a project name and creates its folder under the configured save path.
 * Once the name passes its checks and the folders are created, it sets DialogResult to true and
 * exposes the chosen name and folder through read-only properties. Labels and fonts follow the
 * application's current language and default font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System;
using SeldaDex;

namespace Dorriro
{
	/// <summary>
	/// Interaction logic for NewProjectForm.xaml
	/// </summary>
	public partial class NewProjectForm : System.Windows.Window
	{
		/// <summary>
		/// Set only in btnOK_Click, so before OK is pressed both are null.
		/// </summary>
		private string projectName, projectFolder;
		public string ProjectName { get { return projectName; } }
		public string ProjectFolder { get { return projectFolder; } }

		App app = App.Current as App;

		public NewProjectForm()
		{
			this.InitializeComponent();

			// Without transparent windows, transparency is switched off and the shadow margin
			// drops to 1.
			if (!app.UseTransparentWin)
			{
				this.AllowsTransparency = false;
				this.Shdw.Margin = new Thickness(1);
			}

			LocalizeUI();
		}

		private void LocalizeUI()
		{
			txtTitle.Text = Localize.Instance.Translate("New Project", app.Language);
			lblEnterName.Text = Localize.Instance.Translate("Enter Project Name", app.Language);
			btnOK.Content = Localize.Instance.Translate("OK", app.Language);
			btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);

			string fontName = app.DefaultFontName;
			txtTitle.FontFamily = new System.Windows.Media.FontFamily(fontName);
			lblEnterName.FontFamily = new System.Windows.Media.FontFamily(fontName);
			btnOK.FontFamily = new System.Windows.Media.FontFamily(fontName);
			btnCancel.FontFamily = new System.Windows.Media.FontFamily(fontName);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			txtName.Focus();
		}

		private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			// A trailing backslash is added if missing so that the folder path joins correctly,
			// e.g. "C:\Movies" plus "Trip" gives "C:\Movies\Trip\".
			string savePath = Properties.Settings.Default.SavePath;
			if (!savePath.EndsWith("\\"))
				savePath += "\\";
			projectName = txtName.Text;
			this.projectFolder =  savePath + projectName + "\\";

			// These are the characters Windows does not allow in file names. One match blocks the
			// name and the list is shown to the user.
			string badChars = "\\/:*?\"<>|";
			bool ok = true;
			for (int i = 0; i < txtName.Text.Length; i++)
			{
				if (badChars.Contains(txtName.Text[i].ToString()))
				{
					ok = false;
					break;
				}
			}

			if (!ok)
			{
				new MyDialog(Localize.Instance.Translate("Project name cannot contains the following characters", app.Language) + "\n" + badChars, 
					Localize.Instance.Translate("New Project", app.Language), MessageBoxButton.OK) { Owner = this }.ShowDialog();
				return;
			}

			//check file existence
			if (Directory.Exists(this.projectFolder))
			{
				new MyDialog(Localize.Instance.Translate("Project name is already in use. Please choose another name.", app.Language), 
					Localize.Instance.Translate("New Project", app.Language), MessageBoxButton.OK) { Owner = this }.ShowDialog();
				return;
			}

			try
			{
				//create folder
				Directory.CreateDirectory(this.projectFolder);
				// The photo subfolder is created inside the new project folder;
				// Project.PhotoFolder is appended directly after the trailing backslash.
				if(!Directory.Exists(this.projectFolder + Project.PhotoFolder))
					Directory.CreateDirectory(this.projectFolder + Project.PhotoFolder);
			}
			catch (Exception ex)
			{
				new MyDialog(ex.Message, Localize.Instance.Translate("New Project", app.Language), MessageBoxButton.OK) { Owner = this }.ShowDialog();
				return;
			}

			this.DialogResult = true;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		private void txtName_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Keeps OK disabled for an empty name, so btnOK_Click is not reached with empty text
			// through the button.
			btnOK.IsEnabled = (txtName.Text.Length > 0);
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				this.DialogResult = false;
		}

	}
}
