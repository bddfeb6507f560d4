/*
 * Drives the story-picking page: browsing a story collection, filtering it, showing a story's
 * details and turning the chosen story into a new project. The collection choice sets
 * activeStories, which supplies the filter lists; FilterStories then refills the single list bound
 * to lstStories. Selecting a story loads its details lazily and decides between the Installed and
 * Purchase/Subscribe buttons. Enter clears the current project, so Leave creates one. Leave
 * installs the story (and a retold story's base), creates and saves the project, loads scriptlets
 * and applies the first scene's scriptlet; returning false keeps the user on the page.
 */
namespace Dorriro
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Dorriro.Properties;
    using DorriRo_SDK;

    /// <summary>
    /// Interaction logic for PageStories.xaml
    /// </summary>
    public partial class PageStories : Page, IPageNavigator
    {
        MainForm mainForm;
        App app = (App)Application.Current;
        /// <summary>
        /// Bound once as lstStories' item source; FilterStories clears and refills this same
        /// instance rather than replacing it.
        /// </summary>
        SeldaDex.ListStory filteredStories = new SeldaDex.ListStory();

        /// <summary>
        /// The collection chosen in lstCollection; its Grades, Characters and Languages feed the
        /// three filter lists.
        /// </summary>
        SeldaDex.ListStory activeStories;
        /// <summary>
        /// Entry order must stay My Stories, More Stories, Retold, because LocalizeUI and the
        /// collection switch address the entries by index 0, 1 and 2.
        /// </summary>
        ObservableCollection<string> lstCollectionSource;
        SeldaDex.Story selectedStory;

        public PageStories(MainForm mainForm)
        {
            this.mainForm = mainForm;
            InitializeComponent();
            // The filter lists have no items yet, so each SelectedIndex is -1 and the first
            // FilterStories call shows every story from My Stories, sorted by name.
            lstStories.ItemsSource = filteredStories;
            activeStories = app.MyStories;

            FilterStories();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // NaN lets the page size itself to its container instead of keeping fixed dimensions.
            this.Width = double.NaN;
            this.Height = double.NaN;
            
            // The collection names are built only on the first load; the Retold entry exists only
            // when retold stories were present at that moment.
            if (lstCollectionSource == null)
            {
                lstCollectionSource = new ObservableCollection<string>(new string[] { "My Stories", "More Stories" });
                if (app.RetoldStories.Count > 0)
                {
                    lstCollectionSource.Add(SeldaDex.Localize.Instance.Translate("Retold", app.Language));
                }
                lstCollection.ItemsSource = lstCollectionSource;
            }
            lstReadingLevel.ItemsSource = activeStories.Grades;
            lstCharactersCount.ItemsSource = activeStories.Characters;
            lstLanguage.ItemsSource = activeStories.Languages;

            // The index is saved first because LocalizeUI replaces the entries in
            // lstCollectionSource, which can clear the list's selection; it is then restored, or
            // set to 0 on the first load.
            int index = lstCollection.SelectedIndex;
            LocalizeUI();
            lstCollection.SelectedIndex = (index < 0) ? 0 : index;
            if (lstReadingLevel.SelectedIndex < 0)
            {
                lstReadingLevel.SelectedIndex = 0;
            }
            if (lstCharactersCount.SelectedIndex < 0)
            {
                lstCharactersCount.SelectedIndex = 0;
            }
            if (lstLanguage.SelectedIndex < 0)
            {
                lstLanguage.SelectedIndex = 0;
            }
        }

        #region IPageNaviagtor implementation
        /// <summary>
        /// Expects lstCollectionSource to exist, which Page_Loaded guarantees before calling it.
        /// Collection entries are rewritten in place so the index-to-collection mapping is kept.
        /// </summary>
        public void LocalizeUI()
        {
            FormUtils.LocalizeElement(lblCollection, "Story Collection");
            FormUtils.LocalizeElement(lblReadingLevel, "Reading Level");
            FormUtils.LocalizeElement(lblLanguage, "Language");
            FormUtils.LocalizeElement(lblCharactersCount, "Number of characters");
            FormUtils.LocalizeElement(txtAboutStory, "About the story:");
            FormUtils.LocalizeElement(txtCharacters, "Story Characters:");
            FormUtils.LocalizeElement(txtAuthor, "Author:");
            FormUtils.LocalizeElement(txtIllustrator, "Illustrator:");
            FormUtils.LocalizeElement(txtScenesCount, "Number of scenes:");
            FormUtils.LocalizeElement(txtWordsCount, "Number of words:");
            FormUtils.LocalizeElement(txtLevel, "Reading Level:");
            lstCollection.FontFamily = new System.Windows.Media.FontFamily(app.DefaultFontName);
            if (lstCollectionSource.Count > 0)
            {
                lstCollectionSource[0] = SeldaDex.Localize.Instance.Translate("My Stories", app.Language);
            }
            if (lstCollectionSource.Count > 1)
            {
                lstCollectionSource[1] = SeldaDex.Localize.Instance.Translate("More Stories", app.Language);
            }
            if (lstCollectionSource.Count > 2)
            {
                lstCollectionSource[2] = SeldaDex.Localize.Instance.Translate("Retold", app.Language);
            }
            lstCharactersCount.FontFamily = new System.Windows.Media.FontFamily(app.DefaultFontName);
            FormUtils.LocalizeElement(txtInstalled, "Installed");
            FormUtils.LocalizeElement(btnPurchase, "Subscribe");
            lstReadingLevel.FontFamily = new System.Windows.Media.FontFamily(app.DefaultFontName);
            lstCharactersCount.FontFamily = new System.Windows.Media.FontFamily(app.DefaultFontName);
            lstLanguage.FontFamily = new System.Windows.Media.FontFamily(app.DefaultFontName);
        }

        /// <summary>
        /// Clearing the current project here is what makes Leave create a new project from the
        /// selected story.
        /// </summary>
        public bool Enter()
        {
            app.CurrentProject = null;
            mainForm.ShowProjectName(true);
            return true;
        }

        /// <summary>
        /// Returning false blocks navigation. This happens when the purchase flow is opened, when
        /// the story or its base cannot be installed, or when the new-project dialog is cancelled.
        /// </summary>
        public bool Leave()
        {
            if (app.CurrentProject == null)
            {
                // A visible Purchase button means the story can't be installed, so leaving opens
                // the store instead.
                if (btnPurchase.Visibility == Visibility.Visible)
                {
                    btnPurchase_Click(null, null);
                    return false;
                }
                SeldaDex.Story story = null;

                try
                {
                    // A retold story needs its base story installed; the retold script is reloaded
                    // against the base story's script URL.
                    if (selectedStory.IsRetold)
                    {
                        SeldaDex.Story baseStory = app.InstallAndLoadDetails(selectedStory.BaseStory.FileID, mainForm);
                        if (baseStory != null)
                        {
                            story = selectedStory;
                            story.BaseStory = baseStory;
                            story.LoadRetoldDetails(story.Xml, SeldaDex.StoriesLoader.BaseScriptUrl + baseStory.FileID + "/");
                        }
                        else
                        {
                            MyDialog.ShowDialog("Base story not installed", "You do not have access to the base story.", MessageBoxButton.OK, mainForm);
                        }
                    }
                    else
                    {
                        story = app.InstallAndLoadDetails(selectedStory.FileID, mainForm);
                    }
                }
                catch (Exception exc)
                {
                    app.HandleException(exc, "Open story failed", mainForm);
                }


                // Install or load failures have already been reported by HandleException, so a
                // null story simply keeps the user here.
                if (story == null)
                {
                    return false;
                }
                selectedStory = story;


                string folder = Settings.Default.SavePath;
                if (!folder.EndsWith("\\")) folder += "\\";

                System.Diagnostics.Trace.WriteLine("selectedStory: " + selectedStory.FileID
                    + " IsRetold: " + selectedStory.IsRetold
                    + " Characters: " + selectedStory.Characters.Count);
                // The dialog is skipped only in automated mode with a non-empty project name; then
                // the project goes under the application folder's Projects directory, with a
                // trailing backslash.
                if (!app.AutomatedMode || app.AutoProjectName == "")
                {
                    NewProjectForm newProjectForm = new NewProjectForm();
                    newProjectForm.Owner = mainForm;
                    if (newProjectForm.ShowDialog() != true)
                    {
                        return false;
                    }
                    app.CurrentProject = SeldaDex.Project.NewProject(selectedStory, newProjectForm.ProjectName, newProjectForm.ProjectFolder);
                }
                else
                {
                    string projectFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Projects", app.AutoProjectName) + "\\";
                    app.CurrentProject = SeldaDex.Project.NewProject(selectedStory, app.AutoProjectName, projectFolder);
                }
                
                // New projects are placed at the front of the project list and saved immediately.
                app.Projects.Insert(0, app.CurrentProject); 
                app.CurrentProject.Save();

                // Load scriptlets
                System.Diagnostics.Trace.WriteLine("Loading scriptlets");
                // Retold stories also load the base story's scriptlets, since their scenes can
                // refer to the base story's scripts.
                app.Engine.ScriptletsLoader.Load(Globals.Instance.StoriesFolder + selectedStory.FileID + @"\*.scriptlet", "stories/" + selectedStory.FileID);
                if (selectedStory.IsRetold && selectedStory.BaseStory != null)
                {
                    System.Diagnostics.Trace.WriteLine("Loading scriptlets for Base Story");
                    app.Engine.ScriptletsLoader.Load(Globals.Instance.StoriesFolder + selectedStory.BaseStory.FileID + @"\*.scriptlet", "stories/" + selectedStory.BaseStory.FileID);
                }

                // Failures here, such as a project without scenes, are only traced, and leaving
                // still succeeds.
                try
                {
                    var scene = app.CurrentProject.Scenes[0];
                    app.Engine.ApplyScriptlet(scene.Scene.ScriptID);
                    app.Engine.SetPropValue("refresh", 0);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                }
            }
            return true;
        }
        #endregion

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            mainForm.WindowState = WindowState.Minimized;
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            mainForm.ExitApp();
        }

        /// <summary>
        /// Also called from Leave with null arguments. The URL is chosen in order: PurchaseUrl,
        /// then SubscribeUrl, then the global subscribe URL. The global one gets the account name
        /// and password appended when both are non-empty, e.g. "base" becomes
        /// "base?usr=NAME&amp;pw=PASS".
        /// </summary>
        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            SeldaDex.Story story = this.selectedStory;

            string url = story.PurchaseUrl;
            if (url == "")
            {
                url = story.SubscribeUrl;
            }
            if (url == "")
            {
                url = Globals.Instance.SubscribeURL;
                if (Account.Instance.UserName != "" && Account.Instance.Password != "")
                {
                    if (!url.Contains("?")) url += "?";
                    url += "usr=" + Account.Instance.UserName + "&pw=" + Account.Instance.Password;
                }
            }
            // Everything from "&pw=" onward is cut before tracing, so the trace line carries no
            // password.
            string logUrl = url ?? "";
            int passwordIndex = logUrl.IndexOf("&pw=");
            if (passwordIndex >= 0) logUrl = logUrl.Substring(0, passwordIndex);
            System.Diagnostics.Trace.WriteLine("purchase clicked, URL = " + logUrl);
            if (url != "")
            {
                try
                {
                    // Process.Start hands the URL to the shell's default handler. The dialog then
                    // tells the user to restart after buying.
                    System.Diagnostics.Process.Start(url);
                    MyDialog dialog = new MyDialog(
                        SeldaDex.Localize.Instance.Translate("Please continue with your purchase in the web browser. After you have completed your purchase, please restart DorriRo.", app.Language),
                        SeldaDex.Localize.Instance.Translate("DorriRo online store", app.Language),
                        MessageBoxButton.OK);
                    dialog.Owner = mainForm;
                    dialog.ShowDialog();
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine(exc.ToString());
                }
            }
        }

        private void listSuggestion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void listSuggestion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void listSuggestion_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// A retold story counts as installed only when its base story's details are loaded and its
        /// own FileID is in the installed or retold list.
        /// </summary>
        private bool IsStoryInstalled(SeldaDex.Story story)
        {
            if (story.IsRetold && !story.BaseStory.DetailsLoaded)
            {
                return false;
            }
            string storyId = story.FileID;
            return (app.InstalledStories.FindStory(storyId) != null ||
                app.RetoldStories.FindStory(storyId) != null);
        }

        /// <summary>
        /// Searches My Stories only, whatever collection is active, and returns whether a story
        /// with that FileID exists.
        /// </summary>
        public bool AutoSelectStory(string storyId)
        {
            selectedStory = app.MyStories.Where(story => story.FileID == storyId).FirstOrDefault();
            return (selectedStory != null);
        }

        private void lstStories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Index -1, from clearing the selection, hides the details and disables Next and
                // Back.
                if (lstStories.SelectedIndex >= 0)
                {
                    storyDetailsViewer.Visibility = Visibility.Visible;
                    mainForm.EnableNextButton(true);
                    btnBack.IsEnabled = true;
                    selectedStory = (SeldaDex.Story)lstStories.SelectedItem;

                    // Details load lazily on first selection. Retold stories fetch their script
                    // through RetoldAPI with the account credentials after the base story
                    // installs; if the base is missing, details stay unloaded. Other stories load
                    // inside the modal BusyForm.
                    if (!selectedStory.DetailsLoaded)
                    {
                        if (selectedStory.IsRetold)
                        {
                            SeldaDex.Story baseStory = app.InstallAndLoadDetails(selectedStory.BaseStory.FileID, mainForm);
                            if (baseStory != null)
                            {
                                selectedStory.BaseStory = baseStory;
                                var retoldApi = new RetoldAPI(Account.Instance.UserName, Account.Instance.Password);
                                string xml = retoldApi.GetRetoldScript(selectedStory.RetoldId);
                                selectedStory.LoadRetoldDetails(xml, SeldaDex.StoriesLoader.BaseScriptUrl + baseStory.FileID + "/");
                            }
                        }
                        else if (!selectedStory.DetailsLoaded)
                        {
                            try
                            {
                                BusyForm form = new BusyForm();
                                form.Work += () => { selectedStory.LoadDetails(); };
                                form.Owner = mainForm;
                                form.ShowDialog();
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.Trace.WriteLine(exc.ToString());
                            }
                        }
                    }

                    storyPanel.DataContext = selectedStory;
                    // Both buttons are collapsed first, so at most one is shown: Installed, or
                    // Purchase/Subscribe for a non-retold story that StoryCheck won't allow to be
                    // installed.
                    btnPurchase.Visibility = Visibility.Collapsed;
                    btnInstalled.Visibility = Visibility.Collapsed;
                    if (IsStoryInstalled(selectedStory))
                    {
                        btnInstalled.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // if not subscribed to story
                        if (!StoryCheck.Instance.CanInstall(selectedStory.FileID) && !selectedStory.IsRetold)
                        {
                            btnPurchase.Visibility = Visibility.Visible;
                            // A story with a purchase URL is labelled Purchase; otherwise
                            // Subscribe, matching the URL order used by btnPurchase_Click.
                            if (selectedStory.PurchaseUrl != "")
                            {
                                btnPurchase.Content = SeldaDex.Localize.Instance.Translate("Purchase", app.Language);
                            }
                            else
                            {
                                btnPurchase.Content = SeldaDex.Localize.Instance.Translate("Subscribe", app.Language);
                            }
                        }
                    }
                    // The singular label is used only for exactly one character.
                    if (selectedStory.CharactersCount == 1)
                    {
                        FormUtils.LocalizeElement(txtCharacters, "Story Character:");
                    }
                    else
                    {
                        FormUtils.LocalizeElement(txtCharacters, "Story Characters:");
                    }
                }
                else
                {
                    storyDetailsViewer.Visibility = Visibility.Collapsed;
                    mainForm.EnableNextButton(false);
                    btnBack.IsEnabled = false;
                }
            }
            catch (Exception exc)
            {
                MyDialog dialog = new MyDialog(exc.Message, SeldaDex.Localize.Instance.Translate("DorriRo Error", app.Language), MessageBoxButton.OK);
                dialog.Owner = mainForm;
                dialog.ShowDialog();
                System.Diagnostics.Trace.WriteLine(exc.Message + "\r\n" + exc.ToString());
            }
        }

        private void btnBack_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When a story was selected, clearing the selection also fires
            // lstStories_SelectionChanged, which disables Next and Back.
            storyDetailsViewer.Visibility = Visibility.Hidden;
            lstStories.SelectedIndex = -1;
        }

        public void ExitStoryDetails()
        {
            storyDetailsViewer.Visibility = Visibility.Hidden;
            lstStories.SelectedIndex = -1;
        }

        private void ListFilterItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The index is captured before the click is processed. BeginInvoke runs the rest
            // later, after the list has applied the new selection, so the comparison detects a
            // collection change.
            int currentCollectionIndex = lstCollection.SelectedIndex;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lstCollection.SelectedIndex != currentCollectionIndex)
                {
                    System.Diagnostics.Trace.Write("Collection index changed");
                    // An index outside 0 to 2 leaves activeStories unchanged.
                    switch (lstCollection.SelectedIndex)
                    {
                        case 0: activeStories = app.MyStories; break;
                        case 1: activeStories = app.MoreStories; break;
                        case 2: activeStories = app.RetoldStories; break;
                    }
                    lstReadingLevel.ItemsSource = activeStories.Grades;
                    lstCharactersCount.ItemsSource = activeStories.Characters;
                    lstLanguage.ItemsSource = activeStories.Languages;
                    // The new collection's filter lists start at index 0, which FilterStories
                    // treats as no filter.
                    lstReadingLevel.SelectedIndex = 0;
                    lstCharactersCount.SelectedIndex = 0;
                    lstLanguage.SelectedIndex = 0;
                }

                // Filters are re-applied after every click this handler receives, and the details
                // view is closed.
                FilterStories();
                storyDetailsViewer.Visibility = Visibility.Hidden;
                lstStories.SelectedIndex = -1;
            }));
        }

        /// <summary>
        /// Index 0 in each filter list means no filter; only indexes above 0 narrow the stories.
        /// </summary>
        public void FilterStories()
        {
            List<SeldaDex.Story> stories = activeStories.ToList();
            System.Diagnostics.Trace.WriteLine("filterStories from: " + stories.Count);

            // Filter Language
            if (lstLanguage.SelectedIndex > 0)
            {
                stories = stories.Where(x => x.DisplayedLanguage == (string)lstLanguage.SelectedItem).ToList();
            }

            // Filter Reading Level
            if (lstReadingLevel.SelectedIndex > 0)
            {
                stories = stories.Where(x => x.ReadingLevel == (string)lstReadingLevel.SelectedItem).ToList();
            }

            // Filter Characters Count
            if (lstCharactersCount.SelectedIndex > 0)
            {
                // The character filter parses the selected item, e.g. "3" keeps stories with
                // exactly 3 characters. An unparsable item or 0 leaves the list unfiltered.
                int charsCount = 0;
                int.TryParse(lstCharactersCount.SelectedItem.ToString(), out charsCount);
                if (charsCount > 0)
                {
                    stories = stories.Where(x => x.CharactersCount == charsCount).ToList();
                }
            }
            System.Diagnostics.Trace.WriteLine("After filter: " + stories.Count);

            // Sort
            stories.Sort((a, b) => a.Name.CompareTo(b.Name));

            filteredStories.Clear();
            foreach (var it in stories) filteredStories.Add(it);
        }
    }
}
