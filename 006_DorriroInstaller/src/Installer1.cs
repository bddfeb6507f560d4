/*
 * Sets up and removes the application's shared data folder under the common application data path,
 * and the .NET installer framework runs it through the RunInstaller attribute. Install creates the
 * folder, seeds stories.xml, moves in an account file staged in the temp folder, and creates empty
 * account and settings files. It then grants the built-in Users group modify rights through the
 * two ACL helpers. Uninstall removes the Help subfolder and, if the user agrees in a message box,
 * the whole data folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;

namespace DorriroInstaller
{
    [RunInstaller(true)]
    public partial class Installer1 : Installer
    {
        public Installer1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Grants built-in Users modify rights on subfolders and files created inside the folder;
        /// InheritOnly with both inherit flags keeps the rule off the folder itself.
        /// </summary>
        private void PrepareFolderACL(string path)
        {
            Trace.WriteLine("PrepareFolderACL: " + path);
            DirectorySecurity dSecurity = Directory.GetAccessControl(path);

            SecurityIdentifier userSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            AccessRule accessRule = new FileSystemAccessRule(userSID, FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);

            bool modified = false;
            // Add merges the rule into a matching existing one; the out flag only reports an
            // in-memory change, and nothing is stored until SetAccessControl.
            dSecurity.ModifyAccessRule(AccessControlModification.Add, accessRule, out modified);

            Directory.SetAccessControl(path, dSecurity);

            if (modified)
                Trace.WriteLine("Folder ACL modified");
        }

        private void PrepareFileACL(string filePath)
        {
            // A missing file is skipped silently, which matters for stories.install.xml because
            // Install never creates it.
            if (!File.Exists(filePath))
                return;

            FileSecurity fSecurity = File.GetAccessControl(filePath);

            SecurityIdentifier userSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            AccessRule accessRule = new FileSystemAccessRule(userSid, FileSystemRights.Modify, AccessControlType.Allow);
            
            bool modified = false;
            fSecurity.ModifyAccessRule(AccessControlModification.Add, accessRule, out modified);

            File.SetAccessControl(filePath, fSecurity);

            if (modified)
                Trace.WriteLine("File ACL modified");
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            Trace.WriteLine("MyInstaller::Install");

            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string storiesFolderPath = commonApplicationData + "\\GalneRo\\Dorriro\\Stories";

            // CreateDirectory also builds any missing GalneRo and Dorriro parents, so it must run
            // before any file below is written into Dorriro.
            if (!Directory.Exists(storiesFolderPath))
                Directory.CreateDirectory(storiesFolderPath);

            string storiesFilePath = commonApplicationData + "\\GalneRo\\Dorriro\\stories.xml";
            if (!File.Exists(storiesFilePath))
            {
                XmlDocument doc = new XmlDocument();
                // The file holds one empty stories root element and is written only when absent,
                // so existing stories survive a reinstall.
                doc.AppendChild(doc.CreateElement("stories"));
                doc.Save(storiesFilePath);
            }

            string accountFilePath = commonApplicationData + "\\GalneRo\\Dorriro\\account.xml";
            string installFilePath = commonApplicationData + "\\GalneRo\\Dorriro\\stories.install.xml";

            string settingsFilePath = commonApplicationData + "\\GalneRo\\Dorriro\\settings.xml";

            string tempFolder = Path.GetTempPath();
            if (!tempFolder.EndsWith("\\"))
                tempFolder += "\\";

            string newAccountFile = tempFolder + "Dorriro_2.0_Setup\\account.xml";
            if(File.Exists(newAccountFile))
            {
                // Overwriting lets a staged account file replace the current one, and deleting it
                // stops a later install from reapplying it.
                File.Copy(newAccountFile, accountFilePath, true);
                File.Delete(newAccountFile);
            }

            if (!File.Exists(accountFilePath))
                File.Create(accountFilePath).Close();

            if (!File.Exists(settingsFilePath))
                File.Create(settingsFilePath).Close();

            // The three try blocks are independent, but inside the next one a failure on
            // stories.xml skips the account and settings files.
            try
            {
                PrepareFolderACL(storiesFolderPath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            try
            {
                PrepareFileACL(storiesFilePath);
                PrepareFileACL(accountFilePath);
                PrepareFileACL(settingsFilePath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            try
            {
                PrepareFileACL(installFilePath);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            Trace.WriteLine("Current Dir: " + AppDomain.CurrentDomain.BaseDirectory);
            string destFolder = Path.GetDirectoryName(Context.Parameters["AssemblyPath"]);
            Trace.WriteLine("Destination folder: " + destFolder);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string commonFolder = commonApplicationData + "\\GalneRo\\Dorriro\\";
            string helpFolderPath = commonFolder + "Help\\";
            try
            {
                // The Help folder is removed whatever the user answers later, and a failure is
                // only traced.
                Directory.Delete(helpFolderPath, true);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
            
            MessageBoxResult result = MessageBox.Show("Do you want to remove all the installed stories?", "DorriRo Uninstall", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                // Unlike the other deletes this one is not wrapped, so an exception here
                // propagates out of Uninstall.
                Directory.Delete(commonFolder, true);

                // remove the parent directory only if it is empty
                string parentPath = commonApplicationData + "\\GalneRo";
                try
                {
                    // A non-recursive delete throws when GalneRo still holds anything else, and
                    // the empty catch then leaves that folder in place.
                    Directory.Delete(parentPath, false);
                }
                catch (Exception) { }
            }
        }
    }
}
