// Stand-in for the Burn bundle executable: "BurnEngine.exe <folder of the bootstrapper application> [Burn command
// line]". Like Burn's managed host it loads the application in an AppDomain configured by the folder's
// BootstrapperCore.config; the package chain comes from this program's config (appSettings "Chain").
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace BurnEngine
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = Path.GetFullPath(args[0]);
            var domain = AppDomain.CreateDomain("BootstrapperApplication", null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config")
            });
            var chain = ConfigurationManager.AppSettings["Chain"].Split(',').Select(id => id.Trim()).ToArray();
            var engine = (BurnEngine)domain.CreateInstanceFromAndUnwrap(typeof(BurnEngine).Assembly.Location, typeof(BurnEngine).FullName,
                false, 0, null, new object[] { chain }, null, null);
            var exitCode = engine.Run(args.Skip(1).ToArray(), TimeSpan.FromMinutes(30));
            foreach (var line in engine.LogLines.Concat(engine.InstalledPackages.Select(id => "Installed: " + id)))
            {
                Console.WriteLine(line);
            }
            Console.WriteLine("Exit code: " + exitCode);
            return exitCode ?? 1;
        }
    }
}
