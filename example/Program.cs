// Does the updater's (the host's) part: loads the extensions of a folder with MEF and runs them.
namespace UpdateExtensionHost
{
    using System;
    using System.ComponentModel.Composition.Hosting;

    using FM.Update.Extensions;

    /// <summary>
    /// Prints each call of the log on a line of the console.
    /// </summary>
    public class ConsoleLogger : IExtensionsLogger
    {
        public void LogStart()
        {
            Console.WriteLine("LogStart");
        }

        public void LogProgress(string message)
        {
            Console.WriteLine(String.Format("LogProgress: {0}", message));
        }
    }

    public static class Program
    {
        /// <summary>
        /// Loads every IUpdateExtension of the extensions folder and runs it on the updater folder.
        /// </summary>
        /// <param name="args">The extensions folder, the updater folder and an optional connection string</param>
        /// <returns>0, or 1 when the folders are not given</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <extensions folder> <updater folder> [connection string]");
                return 1;
            }

            var connectionString = args.Length > 2 ? args[2] : String.Empty;
            using (var catalog = new DirectoryCatalog(args[0]))
            using (var container = new CompositionContainer(catalog))
            {
                foreach (var extension in container.GetExportedValues<IUpdateExtension>())
                {
                    Console.WriteLine(String.Format("{0} (RunOnce: {1})", extension.Name, extension.RunOnce));
                    var updaterExtension = extension as IUpdateUpdaterUtilitiesAndAppsIfOlder;
                    var result = updaterExtension != null
                        ? updaterExtension.Run(new ConsoleLogger(), connectionString, args[1])
                        : extension.Run(new ConsoleLogger(), connectionString);
                    Console.WriteLine(result);
                }
            }

            return 0;
        }
    }
}
