using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using DorriRo_SDK;
using FileServerSDK;
using SeldaDex;

namespace Dorriro.Controllers
{
    // Joins the server's shared projects with the local ones, and downloads or syncs their files.
    public class RemoteProjectManager
    {
        // A local project with the same remote ID gets that RemoteProject instance (callers match
        // by reference); any other one is listed as a Project not yet downloaded.
        public void MergeList(BindingList<Project> projects, List<RemoteProject> remoteProjects)
        {
            foreach (RemoteProject rp in remoteProjects)
            {
                Project project = projects.Where(p => p.RemoteProjectID == rp.ProjectID).FirstOrDefault();
                if (project == null)
                {
                    projects.Add(Project.FromRemote(rp));
                }
                else
                {
                    project.RemoteProject = rp;
                    rp.IsDownloaded = project.IsDownloaded;
                }
            }
        }

        // Downloads the clips into a new folder under the save path, writes the project file with
        // the server's casting and loads it. Returns null on failure.
        public Project DownloadRemoteProject(RemoteProject rp, Story story, Window owner)
        {
            try
            {
                ProjectAPI api = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
                api.GetProjectDetails(rp);

                string savePath = Properties.Settings.Default.SavePath;
                // Automated mode skips CheckFolders and keeps its projects in the program folder.
                if (string.IsNullOrEmpty(savePath))
                {
                    savePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Projects");
                }
                if (!savePath.EndsWith("\\"))
                {
                    savePath += "\\";
                }
                // A folder holding another project of the same name is left alone.
                string folder = savePath + rp.Name + "\\";
                for (int i = 2; File.Exists(folder + "project.moo-p"); i++)
                {
                    folder = savePath + rp.Name + " (" + i + ")\\";
                }
                Directory.CreateDirectory(folder + Project.PhotoFolder);

                SyncClient client = new SyncClient(folder + "Clips", rp.FileServer, rp.FolderID,
                    Account.Instance.UserName, Account.Instance.Password);
                client.EnableUpload(false);
                if (!Sync(client, "Downloading project files, please wait...", owner))
                {
                    return null;
                }

                Project.GenerateProjectFile(rp, folder, story);
                ListStory stories = new ListStory();
                stories.Add(story);
                Project project = Project.Load(folder, stories);
                if (project != null)
                {
                    project.RemoteProject = rp;
                    rp.IsDownloaded = true;
                }
                return project;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return null;
            }
        }

        // Rewrites the project file with the server's casting, keeping the user's scene settings.
        public Project SyncRemoteProject(Project project, Window owner)
        {
            try
            {
                ProjectAPI api = new ProjectAPI(Account.Instance.UserName, Account.Instance.Password);
                api.GetProjectDetails(project.RemoteProject);

                string projectFile = project.ProjectFolder + "project.moo-p";
                XElement scenes = XDocument.Load(projectFile).Root.Element("scenes");
                Project.GenerateProjectFile(project.RemoteProject, project.ProjectFolder, project.Story);
                if (scenes != null)
                {
                    XDocument doc = XDocument.Load(projectFile);
                    doc.Root.Element("scenes").ReplaceWith(scenes);
                    doc.Save(projectFile);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            return project;
        }

        public bool DownloadProject(Project project, Window owner)
        {
            try
            {
                SyncClient client = new SyncClient(project.ProjectFolder + "Clips", project.RemoteProject.FileServer,
                    project.RemoteFolder, Account.Instance.UserName, Account.Instance.Password);
                client.EnableUpload(false);
                return Sync(client, "Syncing project files, please wait...", owner);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        private bool Sync(SyncClient client, string message, Window owner)
        {
            bool success = false;
            ProgressForm form = new ProgressForm("Syncing", message);
            form.Owner = owner;
            form.Work += () => { success = client.Sync(form.Worker); };
            form.ShowDialog();
            if (!success && client.Error != null)
            {
                Trace.WriteLine(client.Error.ToString());
            }
            return success;
        }
    }
}
