// Stand-in for the updater's extension contract (namespace FM.Update.Extensions), which is
// not to be had here. It holds only the members that the extension and its host call.
namespace FM.Update.Extensions
{
    /// <summary>
    /// The log that the updater hands to an extension.
    /// </summary>
    public interface IExtensionsLogger
    {
        /// <summary>
        /// Marks the start of an extension's run.
        /// </summary>
        void LogStart();

        /// <summary>
        /// Logs a step of an extension's run.
        /// </summary>
        /// <param name="message">The message to log</param>
        void LogProgress(string message);
    }

    /// <summary>
    /// An extension that the updater finds through MEF and runs.
    /// </summary>
    public interface IUpdateExtension
    {
        /// <summary>
        /// Gets the name of the extension.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets whether the extension is run only once.
        /// </summary>
        bool RunOnce { get; }

        /// <summary>
        /// Runs the extension.
        /// </summary>
        /// <param name="log">A logger</param>
        /// <param name="connectionString">The updater's connection string</param>
        /// <returns>Whether the extension ran successfully</returns>
        bool Run(IExtensionsLogger log, string connectionString);
    }

    /// <summary>
    /// An extension that also works on the updater's own folder.
    /// </summary>
    public interface IUpdateUpdaterUtilitiesAndAppsIfOlder : IUpdateExtension
    {
        /// <summary>
        /// Runs the extension on the updater's folder.
        /// </summary>
        /// <param name="log">A logger</param>
        /// <param name="connectionString">The updater's connection string</param>
        /// <param name="updaterBaseFolder">The updater's folder</param>
        /// <returns>Whether the extension ran successfully</returns>
        bool Run(IExtensionsLogger log, string connectionString, string updaterBaseFolder);
    }
}
