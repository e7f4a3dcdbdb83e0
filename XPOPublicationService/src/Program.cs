/*
 * Runs one publication service under the Windows service control manager.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.IO;

namespace XPOPublicationService
{
    static class Program
    {
        static void Main()
        {
            // Services start in the system directory, so relative config paths would otherwise
            // resolve there.
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] { new XPOPublicationService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
