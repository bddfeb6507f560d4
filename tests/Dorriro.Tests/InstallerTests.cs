/*
 * Runs the installer's Install step in-process. It checks that the step creates the program data
 * folder under the machine-wide application data folder, with a Stories subfolder, an empty
 * stories.xml, account.xml and settings.xml. Any existing folder is deleted first and removed
 * again afterwards. The assembly attribute turns off parallel execution for every test class in
 * this assembly.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using DorriroInstaller;
using Xunit;

// The tests share the program's data folder and Globals.Instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorriro.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallCreatesTheProgramData()
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string folder = Path.Combine(common, "GalneRo", "Dorriro");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);

            var installer = new Installer1();
            // The context has no log file and no command-line options, and AssemblyPath points at
            // the installer's own assembly.
            installer.Context = new InstallContext(null, new string[0]);
            installer.Context.Parameters["AssemblyPath"] = typeof(Installer1).Assembly.Location;
            try
            {
                installer.Install(new Hashtable());

                Assert.True(Directory.Exists(Path.Combine(folder, "Stories")));
                var doc = new XmlDocument();
                doc.Load(Path.Combine(folder, "stories.xml"));
                Assert.Equal("stories", doc.DocumentElement.Name);
                // The installed story list starts with no entries.
                Assert.Empty(doc.DocumentElement.ChildNodes);
                Assert.True(File.Exists(Path.Combine(folder, "account.xml")));
                Assert.True(File.Exists(Path.Combine(folder, "settings.xml")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
