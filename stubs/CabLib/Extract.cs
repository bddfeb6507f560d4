// Stands in for the third-party CabLib library: hands .cab extraction to cabextract (expand.exe on Windows).
using System;
using System.Diagnostics;
using System.IO;

namespace CabLib
{
    public class Extract
    {
        public void ExtractFile(string cabFile, string destFolder)
        {
            bool windows = Path.DirectorySeparatorChar == '\\';
            if (!windows)
            {
                cabFile = cabFile.Replace('\\', '/');
                destFolder = destFolder.Replace('\\', '/');
            }
            destFolder = destFolder.TrimEnd('\\', '/');
            Directory.CreateDirectory(destFolder);

            var info = windows
                ? new ProcessStartInfo("expand.exe", "\"" + cabFile + "\" -F:* \"" + destFolder + "\"")
                : new ProcessStartInfo("cabextract", "-q -d \"" + destFolder + "\" \"" + cabFile + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (var process = Process.Start(info))
            {
                process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException("Cannot extract " + cabFile + ": " + error);
            }
        }
    }
}
