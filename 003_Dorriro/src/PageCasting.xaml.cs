/*
 * Lets the user assign an actor to each story character and choose whether the project is shared
 * as a remote collaboration project. Loading the page binds the project's castings to the list and
 * sets the collaboration panel and checkbox from three things: ownership, whether any remote actor
 * is cast, and whether collaboration is available. A press and release on a casting row, or a
 * click on its add button, opens ActorDialog. After a confirmed edit the project is saved and the
 * panel is recomputed. Leave creates the remote project if needed, pushes castings when the
 * current user owns it, and stores the checkbox state, returning false to keep the user here if
 * creation fails.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SeldaDex;
using DorriRo_SDK;
using System.Windows.Data;
using System.Windows.Input;

namespace Dorriro
{
    /// <summary>
    /// Interaction logic for PageCasting.xaml
    /// </summary>
    public partial class PageCasting : Page, IPageNavigator
    {
        /// <summary>
        /// All project state is read and written through this application instance's
        /// CurrentProject.
        /// </summary>
        private App app = (App)Application.Current;
        
        /// <summary>
        /// Used as the owner of every dialog this page opens and to show the project name on Enter.
        /// </summary>
        private MainForm mainForm;

        public PageCasting(MainForm mainForm)
        {
            InitializeComponent();

            this.mainForm = mainForm;
        }

        public void LocalizeUI()
        {
            FormUtils.LocalizeElement(txtEnableCollab, "Enable Collaboration");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // NaN means Auto in WPF, so the page sizes to its content instead of a fixed design
            // size.
            this.Width = Double.NaN;
            this.Height = Double.NaN;


            listCharacters.ItemsSource = app.CurrentProject.Castings;

            // Counts the story's characters rather than the castings. With three or fewer, the
            // grid is pushed 100 units down from the top.
            if (app.CurrentProject.Story.Characters.Count <= 3)
            {
                MainGrid.Margin = new Thickness(0, 100, 0, 0);
            }

            // A collaborator who does not own the remote project cannot change collaboration. The
            // panel is hidden and the box is forced on, so Leave keeps IsCollabEnabled true.
            if (app.CurrentProject.IsRemote && !app.CurrentProject.IsOwner(Account.Instance.UserName))
            {
                panelCollab.Visibility = Visibility.Collapsed;
                chkCollab.IsChecked = true;
            }
            else if (HasRemoteActor() && app.CollaborationAvailable)
            {
                panelCollab.Visibility = Visibility.Visible;

                // Only an explicit false unchecks the box; any other stored value keeps
                // collaboration on.
                if (app.CurrentProject.IsCollabEnabled == false)
                {
                    chkCollab.IsChecked = false;
                }
                else
                {
                    // Existing remote project will continue remote.
                    chkCollab.IsChecked = true;
                }
            }
            else
            {
                // With no remote actor or no collaboration service, the box is cleared, so Leave
                // will not try to create a remote project.
                panelCollab.Visibility = Visibility.Collapsed;
                chkCollab.IsChecked = false;
            }

            LocalizeUI();
            // Called explicitly because setting IsChecked raises Checked/Unchecked only when the
            // value changes, so the text could otherwise stay stale.
            UpdateCollabText();

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public bool Enter()
        {
            mainForm.ShowProjectName(true);
            return true;
        }

        /// <summary>
        /// Returns false only when creating the remote project fails, which keeps the page open and
        /// leaves IsCollabEnabled untouched. Failures while pushing castings are reported but do
        /// not block leaving.
        /// </summary>
        public bool Leave()
        {
            if (chkCollab.IsChecked == true && !app.CurrentProject.IsRemote)
            {
                if (!CreateRemoteProject())
                {
                    return false;
                }
            }

            // Evaluated after any creation step, so it sees the Owner and remote IDs just assigned
            // by CreateRemoteProject.
            if (app.CurrentProject.IsRemote && app.CurrentProject.IsOwner(Account.Instance.UserName))
            {
                UpdateRemoteCastings();
            }

            // Stored last; an indeterminate (null) checkbox counts as false.
            app.CurrentProject.IsCollabEnabled = (chkCollab.IsChecked == true);

            return true;
        }

        /// <summary>
        /// True when some casting names a remote user other than the signed-in account. Empty
        /// RemoteUserName values mean no remote actor. Returns false when there are no castings or
        /// the story is retold.
        /// </summary>
        private bool HasRemoteActor()
        {
            if (app.CurrentProject.Castings == null)
            {
                return false;
            }

            // Skip friend checkbox if it is a retold story

            if (app.CurrentProject.Story.IsRetold)
            {
                return false;
            }

            Casting remote = app.CurrentProject.Castings.Where(c=>(c.RemoteUserName != "" && c.RemoteUserName != Account.Instance.UserName)).FirstOrDefault();

            return (remote != null);
        }

        private bool CreateRemoteProject()
        {
            try
            {
                ProjectAPI api = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);

                // The remote folder name is the story's FileID plus a fixed suffix, e.g. FileID
                // "abc" gives "abc.moo-s".
                string folder = app.CurrentProject.Story.FileID + ".moo-s";
                
                RemoteProject remoteProject = api.Create(app.CurrentProject.Name, folder);
                app.CurrentProject.RemoteProjectID = remoteProject.ProjectID;
                app.CurrentProject.RemoteFolder = remoteProject.FolderID;

                app.CurrentProject.Owner = Account.Instance.UserName;
                app.CurrentProject.Save();
                // RemoteProject and OwnerFullName are assigned after the Save call above, so that
                // call does not see them.
                app.CurrentProject.RemoteProject = remoteProject;

                if (app.Myself != null)
                {
                    app.CurrentProject.OwnerFullName = app.Myself.Fullname;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the API or Save is logged and shown in a modal error box
                // owned by the main form. Returning false makes Leave refuse navigation.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());

                var dialog = new MyDialog(ex.Message, "Error", MessageBoxButton.OK)
                {                     
                    Owner = this.mainForm
                };
                dialog.ShowDialog();

                return false;
            }
        }

        /// <summary>
        /// Registers each cast character with its actor on the remote project, matching the
        /// casting's RemoteUserName against the friends list. Castings with no actor name or no
        /// matching friend are skipped. One try block wraps the whole loop, so the first failure
        /// stops the remaining castings.
        /// </summary>
        private void UpdateRemoteCastings()
        {
            try
            {
                ProjectAPI api = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);

                foreach (Casting casting in app.CurrentProject.Castings)
                {
                    if (casting.ActorName != "")
                    {
                        // Compares case-insensitively by lowering both sides, so a casting for
                        // "Ann" matches friend "ann".
                        RemoteUser friend = app.Friends.Where(f => f.Username.ToLower() == casting.RemoteUserName.ToLower()).FirstOrDefault();
                        if (friend != null)
                        {
                            System.Diagnostics.Trace.WriteLine("Set Casting " + casting.Character.Name + " " + friend.Username);

                            api.AddCasting(app.CurrentProject.RemoteProjectID, casting.Character.Name, friend.Username);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                app.HandleException(ex, "Update Casting Error", mainForm);
            }
        }

        private void TextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only when a press on this row set mouseDown first, so a release that started
            // elsewhere does not open the dialog.
            if (mouseDown)
            {
                Casting casting = (sender as TextBlock).Tag as Casting;

                if (!casting.IsEditable)
                {
                    return;
                }

                System.Diagnostics.Trace.WriteLine("Current casting: " + casting.ActorName);

                ShowActorDialogForm(casting);

            }
            mouseDown = false;
        }

        /// <summary>
        /// Preview events tunnel, so this sets the flag before any child element handles the press.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mouseDown = true;
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (mouseDown)
            {
                Casting casting = (sender as Border).Tag as Casting;

                if (!casting.IsEditable)
                {
                    return;
                }

                ShowActorDialogForm(casting);
            }
            mouseDown = false;
        }


        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the mouse handlers, the add button opens the dialog without checking
            // IsEditable.
            Casting casting = (sender as Button).Tag as Casting;
            ShowActorDialogForm(casting);
        }

        private void ShowActorDialogForm(Casting casting)
        {
            // Captured before the dialog so the code can tell whether this edit added the first
            // remote actor.
            bool remote = HasRemoteActor();

            ActorDialog actorDialog = new ActorDialog(casting);
            actorDialog.Owner = mainForm;
            if (actorDialog.ShowDialog() == true)
            {
                // Nothing is saved or recomputed when the dialog is cancelled.
                app.CurrentProject.Save();

                if (HasRemoteActor() && app.CollaborationAvailable)
                {
                    panelCollab.Visibility = Visibility.Visible;
                    
                    // The box is ticked automatically only on the transition from no remote actor
                    // to some. If remote actors already existed, the user's earlier choice stands.
                    if (!remote)
                    {
                        chkCollab.IsChecked = true;
                    }
                    
                    // Existing remote project will continue remote.
                }
                else
                {
                    // No remote actor remains, so collaboration is switched off and hidden.
                    panelCollab.Visibility = Visibility.Collapsed;
                    chkCollab.IsChecked = false;
                }
            }
        }

        private void btnAdd_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as Button).Content = Localize.Instance.Translate("Add Actor", app.Language);
        }

        /// <summary>
        /// Shared by the TextBlock and Border handlers: any press sets it and a completed release
        /// clears it.
        /// </summary>
        private bool mouseDown = false;
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mouseDown = true;
        }

        private void UpdateCollabText()
        {
            // A null (indeterminate) state shows the local-only message.
            if (chkCollab.IsChecked == true)
            {
                txtCollab.Text = "(" + Localize.Instance.Translate("This story can be read on different computers", app.Language) + ")";
            }
            else
            {
                txtCollab.Text = "(" + Localize.Instance.Translate("This story can only be read on this computer", app.Language) + ")";
            }
        }

        private void chkCollab_Checked(object sender, RoutedEventArgs e)
        {
            UpdateCollabText();
        }

        private void chkCollab_Unchecked(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("chkCollab_Unchecked: " + chkCollab.IsChecked);
            UpdateCollabText();
        }
    }

    /// <summary>
    /// Shows a localized placeholder for an empty actor name and passes other names through
    /// unchanged. Non-string values, including null, become an empty string.
    /// </summary>
    public class ActorNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string)
            {
                App app = (App)Application.Current;
                if ((value as string) == "")
                {
                    return Localize.Instance.Translate("Your Name", app.Language);
                }
                else
                {
                    return value;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the edited value unchanged, so no placeholder mapping is undone.
            return value;
        }
    }

}
