using System;
using System.Reflection;

namespace Dorriro.Tests
{
    static class TestHost
    {
        // The program adds file names straight to BaseDirectory, which Windows ends with a
        // separator; Mono's test AppDomain does not, so it is added here.
        public static void EndBaseDirectoryWithSeparator()
        {
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy",
                BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
        }
    }
}
