/*
 * Carries out two actions on collaboration projects, using the shared application state.
 * DeclineProject asks for confirmation, tells the server, and then removes the project, its remote
 * entry and related notifications from the app's lists. OpenProject loads the story, for a retold
 * story also its base story, then downloads or syncs a remote project and makes it current. After
 * that it loads scriptlets and applies the recorded scenes on a progress dialog's background
 * worker. Only when that work ends without error does it set each casting's editability and friend
 * photo, and it returns whether loading succeeded.
 */
using System.Linq;
using System.Windows;
using Dorriro;
using DorriRo_SDK;

using System;
using System.Diagnostics;
using System.Collections.Generic;

using SeldaDex;


namespace Dorriro.Controllers
{
    public class ProjectManager
    {
        /// <summary>
        /// Shared by OpenProject for downloading and syncing remote projects.
        /// </summary>
        RemoteProjectManager remoteManager = new RemoteProjectManager();

        private App app
        {
            get
            {
                return (App)Application.Current;
            }
        }

        public void DeclineProject(RemoteProject rp, Window owner)
        {
            MyDialog dlg = new MyDialog(Localize.Instance.Translate("Do you want to decline to join this project? You will need to be invited again to rejoin this project.", app.Language), Localize.Instance.Translate("Decline Collaboration Project", app.Language), MessageBoxButton.YesNo);
            dlg.Owner = owner;
            dlg.ShowDialog();
            if (dlg.Result == MessageBoxResult.Yes)
            {
                try
                {
                    ProjectAPI papi = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
                    Project project = app.Projects.Where(p => p.RemoteProject == rp).FirstOrDefault();
                    // The server call comes before any local removal, so if it throws, the app's
                    // lists stay unchanged and the error goes to HandleException.
                    papi.RejectCasting(rp.ProjectID);
                    app.Projects.Remove(project);
                    app.RemoteProjects.Remove(rp);

                    // Copied with ToList because the loop below removes items from the same bound
                    // list.
                    List<Notification> related_notifications = app.MessageManager.Notifications.Where(noti => noti.RemoteProject == rp).ToList();
                    Trace.WriteLine("related notifications: " + related_notifications.Count);
                    foreach (Notification noti in related_notifications)
                    {
                        app.MessageManager.Notifications.Remove(noti);
                    }
                }
                catch (Exception ex)
                {
                    app.HandleException(ex, "Decline Project Failed", owner);
                }
            }
        }

        public bool OpenProject(Project project, Window owner)
        {
            if (project.Story.IsRetold)
            {
                // A retold story depends on its base story, which is installed and loaded first;
                // its FileID then builds the script URL.
                Story s = app.InstallAndLoadDetails(project.Story.BaseStory.FileID, owner);
                project.Story.BaseStory = s;
                string xml = project.Story.Xml;
                // An empty stored script means it has not been fetched yet, so it is downloaded by
                // RetoldId.
                if (xml == "")
                {
                    RetoldAPI retoldApi = new RetoldAPI(Account.Instance.UserName, Account.Instance.Password);
                    xml = retoldApi.GetRetoldScript(project.Story.RetoldId);
                }
                project.Story.LoadRetoldDetails(xml, StoriesLoader.BaseScriptUrl + s.FileID + "/");
            }
            else
            {
                project.Story = app.InstallAndLoadDetails(project.Story.FileID, owner);
            }

            // Remote handling runs only when collaboration is available; otherwise a remote
            // project opens from what is stored locally.
            if (project.IsRemote && app.CollaborationAvailable)
            {
                if (!project.IsDownloaded)
                {
                    Project new_project = remoteManager.DownloadRemoteProject(project.RemoteProject, project.Story, owner);
                    // A failed download aborts the open before any current project or scriptlets
                    // are set.
                    if (new_project == null)
                    {
                        return false;
                    }
                    else
                    {
                        int index = app.Projects.IndexOf(project);
                        app.Projects.Remove(project);
                        project = new_project;
                        // The downloaded project replaces the placeholder at the same index, so
                        // the project list keeps its order.
                        app.Projects.Insert(index, project);
                    }
                }
                else
                {
                    // Owners are compared without case; non-owners sync the shared copy, while
                    // owners only refresh its details and errors there are just traced.
                    bool isOwner = project.Owner.ToLower() == Account.Instance.UserName.ToLower();
                    if (!isOwner)
                    {
                        project = remoteManager.SyncRemoteProject(project, owner);
                    }
                    else
                    {
                        try
                        {
                            ProjectAPI papi = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
                            papi.GetProjectDetails(project.RemoteProject);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message + "\r\n" + ex.ToString());
                        }
                    }
                }

                if (project.IsCollabEnabled == true)
                {
                    remoteManager.DownloadProject(project, owner);
                }
            }

            // Set before scene loading because LoadDetails and the worker below read
            // app.CurrentProject, not the local variable.
            app.CurrentProject = project;

            // Load Scriptlets
            app.Engine.ScriptletsLoader.Load(DorriRo_SDK.Globals.Instance.StoriesFolder + project.Story.FileID + @"\*.scriptlet", "stories/" + project.Story.FileID);
            if (project.Story.IsRetold && project.Story.BaseStory != null)
            {
                Trace.WriteLine("Loading scriptlets for Base Story");
                app.Engine.ScriptletsLoader.Load(DorriRo_SDK.Globals.Instance.StoriesFolder + project.Story.BaseStory.FileID + @"\*.scriptlet", "stories/" + project.Story.BaseStory.FileID);
            }

            // Captured by the completion handler; it stays false if the worker throws or never
            // completes.
            bool isLoaded = false;
            {
                app.CurrentProject.LoadDetails(app.CountdownTime, app.EndTrimming);

                ProgressForm pf = new ProgressForm("Open Project", "Loading scenes");
                pf.Owner = owner;

                pf.Worker.RunWorkerCompleted += (sender, e) =>
                    {
                        if (e.Error != null)
                        {
                            System.Diagnostics.Trace.WriteLine(e.Error.Message);
                            System.Diagnostics.Trace.WriteLine(e.Error.ToString());
                        }
                        else
                        {
                            isLoaded = true;
                        }
                    };

                pf.Worker.DoWork += (sender, e) =>
                {
                    DateTime startTime = DateTime.Now;

                    int count = 0;
                    foreach (ProjectScene ps in app.CurrentProject.Scenes)
                    {
                        if (ps.IsRecorded)
                        {
                            count++;
                        }
                    }
                    // The count guard avoids dividing by zero in the progress value; with 4
                    // recorded scenes it reports 25, 50, 75 and 100.
                    if (count > 0)
                    {
                        int i = 0;
                        foreach (ProjectScene ps in app.CurrentProject.Scenes)
                        {
                            if (ps.IsRecorded)
                            {
                                i++;
                                try
                                {
                                    // A failing scriptlet is traced and skipped so the remaining
                                    // scenes still load.
                                    app.Engine.ApplyScriptlet(ps.Scene.ScriptID);
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.Message);
                                }
                                pf.Worker.ReportProgress((i * 100) / count);
                            }
                        }
                    }

                    try
                    {
                        // The first scene is applied last so the engine ends up showing it; a
                        // project with no scenes throws here and is only traced.
                        ProjectScene s = app.CurrentProject.Scenes[0];
                        app.Engine.ApplyScriptlet(s.Scene.ScriptID);
                        app.Engine.SetPropValue("refresh", 0);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }

                    Trace.WriteLine("Resources loading time: " + (DateTime.Now - startTime).TotalSeconds.ToString());
                };

                // Blocks until the dialog closes, so isLoaded is read only after the worker has
                // run.
                pf.ShowDialog();
            }

            if (isLoaded)
            {
                foreach (Casting casting in project.Castings)
                {
                    if (project.IsRemote)
                    {
                        // In a remote project only the owner may edit castings; local projects
                        // keep their existing setting.
                        casting.IsEditable = Account.Instance.UserName.ToLower() == project.Owner.ToLower();
                    }

                    if (casting.RemoteUserName != "")
                    {
                        try
                        {
                            // Friends are matched by user name here without case, unlike the
                            // full-name match used for notifications.
                            RemoteUser user = app.Friends.Where(f => f.Username.ToLower() == casting.RemoteUserName.ToLower()).FirstOrDefault();
                            if (user != null)
                            {
                                Trace.WriteLine("setting profile image for: " + casting.RemoteUserName);
                                casting.Photo = user.ImageProfile;
                            }
                            else
                            {
                                Trace.WriteLine("Project friend not found: " + casting.RemoteUserName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.ToString());
                        }
                    }
                }
            }

            return isLoaded;
        }
    }
}
