/*
 * Shows the app's project list in a dialog where each item has its own Open and Decline buttons.
 * On load, translated captions are written onto every project in app.Projects before that
 * collection is bound to the list. A clicked button's Tag supplies the project, which goes to
 * app.ProjectManager. The dialog closes with a true result only when OpenProject returns true.
 * Cancel, Close and Escape close it with false, and any exception from the manager goes to
 * app.HandleException with this window as owner.
 */
using SeldaDex;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for OpenProjectForm.xaml
    /// </summary>
    public partial class OpenProjectForm : Window
    {
        SeldaDex.Project selectedProject ;
        public SeldaDex.Project SelectedProject
        {
            get
            {
                return selectedProject;
            }
        
        }
        private App app = (App)Application.Current;

        public OpenProjectForm()
        {
            InitializeComponent();
            // This runs right after InitializeComponent, before the window is shown, because WPF
            // allows AllowsTransparency to change only then.
            if (!app.UseTransparentWin)
            {
                AllowsTransparency = false;
                Shdw.Margin = new Thickness(1);

            }
            LocalizeUI();
        }


        private void LocalizeUI()
        {
            // The title is translated for app.Language and takes its font from
            // app.DefaultFontName.
            txtTitle.Text = Localize.Instance.Translate("Open Project", app.Language);
            string fontName = app.DefaultFontName;
            txtTitle.FontFamily= new FontFamily(fontName);

        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

  
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The captions are stored on the Project objects themselves, so every item carries the
            // same translated text, and the shared app.Projects items are changed.
            foreach (var p in app.Projects)
            {
                p.BtnOpenText = Localize.Instance.Translate("Open", app.Language);
                p.BtnDeclineText = Localize.Instance.Translate("Decline", app.Language);
            }
            listProjects.ItemsSource = app.Projects;

        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog, so Escape acts like
            // Cancel.
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;

            }
        }

        private void ProjectOpen_Click(object sender, RoutedEventArgs e)
        {
            
            try
            {
                // The clicked button's Tag must hold its Project. Otherwise the null dereference
                // below throws, and the catch reports it.
                Project selected = (sender as Button).Tag as Project;
            
                System.Diagnostics.Trace.WriteLine("open project: "+selected.Name);
                // DialogResult is set only when OpenProject succeeds. If it throws, the dialog
                // stays open and the error is reported.
                if (app.ProjectManager.OpenProject(selected,this))
                    this.DialogResult = true;

            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Open Project Error", this);
            }

            

        }

        private void ProjectDecline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the project's RemoteProject is passed on, and the dialog stays open after a
                // decline.
                Project selected = (sender as Button).Tag as Project;

                app.ProjectManager.DeclineProject(selected.RemoteProject,this);

            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Decline Project Error", this);
            }


        }

        private void btnDecline_Click(object sender, RoutedEventArgs e)
        {
           
        }


        private void listBoxItem_DoubleClick(object sender, MouseEventArgs args)
        {
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
