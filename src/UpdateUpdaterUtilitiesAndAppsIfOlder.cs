namespace UpdateUtilitiesAndAppsIfOlderExtension
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using FM.Update.Extensions;

    /// <remarks>
    /// Make sure to capture the Export(typeof(IUpdateExtension)
    /// </remarks>
    [Export(typeof(IUpdateExtension))]
    public class UpdateUpdaterUtilitiesAndAppsIfOlder : IUpdateUpdaterUtilitiesAndAppsIfOlder
    {
        /// <summary>
        /// The folder under the update directory that contains the FM.Update and its dependencies
        /// </summary>
        private const string PathToUpdater = "FM.Update";

        /// <summary>
        /// The path where the new utilities and apps were extracted
        /// </summary>
        private readonly string sourcePath;

        /// <summary>
        /// The current version of utilities and apps
        /// </summary>
        private readonly Version currentVersion;

        /// <summary>
        /// A white list of directories that is allowed to be replaced
        /// </summary>
        private readonly string[] directoryWhiteList = new[] { "FM.Update.Configuration", "FM.Update.ConsoleApp", "FM.Update.Meta" };

        /// <summary>
        /// The name of a temporary log
        /// </summary>
        private readonly string tempLog = "UpdateExtension.log";

        public UpdateUpdaterUtilitiesAndAppsIfOlder() { }

        public UpdateUpdaterUtilitiesAndAppsIfOlder(string sourcePath, Version currentVersion)
        {
            this.sourcePath = sourcePath;
            this.currentVersion = currentVersion;
        }

        /// <summary>
        /// Not a supported "run" method for this extensions.
        /// </summary>
        /// <param name="log">A logger</param>
        /// <param name="connectionString">The updater's connection string</param>
        /// <returns>Nothing.</returns>
        public bool Run(IExtensionsLogger log, string connectionString)
        {
            // This overload has no updater folder to work on, so it always throws. Only the
            // three-argument Run does any work.
            throw new NotImplementedException("Unsupported run method called for update updater exception");
        }

        /// <summary>
        /// Gets the name of the extension.
        /// </summary>
        public string Name { get { return "Update utilities and applications if older than updater"; } }

        /// <summary>
        /// Update the updater directory, if the content of the relevant folders are older than the updater's data
        /// </summary>
        /// <param name="log">The log to use</param>
        /// <param name="connectionString">The connection string to use</param>
        /// <param name="updaterBaseFolder">The folder that is designated for updates</param>
        /// <returns>Whether this extension has been ran successfully or not</returns>
        /// <remarks>Working under the assumption that nothing is locked down</remarks>
        public bool Run(IExtensionsLogger log, string connectionString, string updaterBaseFolder)
        {
            log.LogStart();

            // Logs to a file in the temp folder as well as to the given log. The file is opened in
            // append mode on every write, so it builds up across runs.
            WriteToTemp(this.tempLog, "Update utilities and apps log started", true);
            var isUpdated = false;
            if (!String.IsNullOrEmpty(updaterBaseFolder) && Directory.Exists(updaterBaseFolder))
            {
                // The version passed to the constructor takes precedence. The parameterless
                // constructor, which is the one used by MEF, falls back to this assembly's own
                // version.
                var thisVersion = this.currentVersion ?? Assembly.GetExecutingAssembly().GetName().Version;

                // Source folders come from the given source path. If no path was given, they come
                // from an "FM.Updater" folder next to this assembly. Only subfolders whose names
                // end with a whitelisted name are kept.
                var sourcePaths 
                    = (!string.IsNullOrWhiteSpace(this.sourcePath)) ?
                        this.GetSourceDirectories(this.sourcePath) 
                        :
                        this.GetSourceDirectories(Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "FM.Updater"));

                // Both the version gate and the age check happen before anything is moved. A false
                // result leaves every folder untouched.
                if (ShouldUpdateLocalFolder(updaterBaseFolder, sourcePaths, thisVersion))
                {
                    log.LogProgress("Replacing updater folder contents with the respective extension content");
                    WriteToTemp(this.tempLog, "Replacing updater folder contents with the respective extension content", true);
                    try
                    {
                        // Folders are processed one at a time. A thrown exception stops the loop,
                        // so any folders already replaced stay replaced, and Run returns false.
                        isUpdated = ReplaceForFolders(updaterBaseFolder, sourcePaths, thisVersion);
                        log.LogProgress(isUpdated ? "Replace was successful" : "Replace was not successful");
                        WriteToTemp(this.tempLog, isUpdated ? "Replace was successful" : "Replace was not successful", true);
                    }
                    catch (Exception e)
                    {
                        log.LogProgress(String.Format("Replace threw an exception: {0}", e));
                        WriteToTemp(this.tempLog, String.Format("Replace threw an exception: {0}", e), true);
                    }
                }
                else
                {
                    WriteToTemp(this.tempLog, "Did not find a suitable environment to run this extension, this might mean that the updater is newer than the update supplied here or the extension has been tampered with", true);
                }
            }
            else
            {
                // A null, empty or missing base folder makes Run return false without touching
                // anything.
                WriteToTemp(this.tempLog, String.Format("Cannot find a directory to update, given value was [{0}]", updaterBaseFolder), true);
            }

            return isUpdated;
        }

        private string[] GetSourceDirectories(string pathToSourceDirectory)
        {
            var sourcePaths = new List<string>();
            var allSourceDirectories = Directory.GetDirectories(pathToSourceDirectory);

            foreach (var sourcePath in allSourceDirectories)
            {
                foreach (var directory in directoryWhiteList)
                {
                    // Matches by suffix and is case sensitive. With the three whitelist names, a
                    // path can end with only one of them, so it is never added twice.
                    if (sourcePath.EndsWith(directory))
                    {
                        sourcePaths.Add(sourcePath);
                    }
                }
            }

            return sourcePaths.ToArray();
        }

        private static bool ReplaceForFolders(string updaterBaseFolder, IEnumerable<string> sourcePaths, Version thisVersion)
        {
            var isUpdated = false;

            foreach (var sourcePath in sourcePaths)
            {
                var targetPath = Path.Combine(updaterBaseFolder, new DirectoryInfo(sourcePath).Name);
                var backupPath = Path.Combine(targetPath, "Version_previous_to_" + thisVersion + "_backup");
                Directory.CreateDirectory(backupPath);

                // moving files to a backup
                try
                {
                    // Moves the current files into the backup subfolder. MoveFiles lists only
                    // files directly in the folder, so the backup folder and its contents stay
                    // where they are.
                    MoveFiles(targetPath, backupPath);
                }
                catch (Exception e)
                {
                    // If the backup fails part way, the files already moved are put back before
                    // the error is raised, so the folder keeps its old content.
                    MoveFiles(backupPath, targetPath);
                    throw new Exception(String.Format("Failed backing up {0}", targetPath), e);
                }

                // copying new files to the current version folders
                try
                {
                    CopyFiles(sourcePath, targetPath);
                    // True once any one folder is copied, even if a later folder fails. The later
                    // failure is thrown, though, so the caller only ever sees this value when
                    // every folder succeeded.
                    isUpdated = true;
                }
                catch (Exception e)
                {
                    // Clears the partly copied target first, because MoveFiles never overwrites.
                    // Without this, restoring the backup would skip every file the copy had
                    // already written. The backup folder is a subfolder, so it is not touched.
                    DeleteFiles(targetPath, backupPath);

                    try
                    {
                        // Puts the backed-up files back. A file is skipped when a file of the same
                        // name is already in the target folder.
                        MoveFiles(backupPath, targetPath);
                    }
                    catch (Exception rollbackException)
                    {
                        // The backup folder is left in place so the files can be restored by hand.
                        // The message names the folder to move them back into.
                        var parentDirectory = Directory.GetParent(backupPath);
                        throw new Exception(
                            String.Format(
                                @"Copy new files failed: {0}{1} and was unable to recover from updater update via extension.{2}Files for manual restore should be in: {3}. Restore by moving all files (with replace) from: {4} {5} to parent directory: {6} {7}",
                                Environment.NewLine,
                                e,
                                Environment.NewLine,
                                backupPath,
                                Environment.NewLine, 
                                backupPath,
                                Environment.NewLine, 
                                parentDirectory), 
                            rollbackException);
                    }

                    throw;
                }
            }

            return isUpdated;
        }

        private static void DeleteFiles(string targetPath, string backupPath)
        {
            try
            {
                var filesToDelete = GetFiles(targetPath);
                foreach (var file in filesToDelete)
                {
                    File.Delete(file);
                }
            }
            catch (Exception rollbackException)
            {
                // If the partly copied files cannot be deleted, the restore is not attempted. The
                // error only points to the backup for a manual restore.
                var parentDirectory = Directory.GetParent(backupPath);
                throw new Exception(
                    String.Format(
                        @"Unable to recover from updater update via extension.{0}Files for manual restore should be in: {1}. Restore by moving all files (with replace) from: {2} {3} to parent directory: {4} {5}",
                                Environment.NewLine,
                                backupPath,
                                Environment.NewLine,
                                backupPath,
                                Environment.NewLine,
                                parentDirectory),
                rollbackException);
            }
        }

        private static void CopyFiles(string sourcePath, string targetPath)
        {
            var filesToCopy = GetFiles(sourcePath);
            foreach (var fileToCopy in filesToCopy)
            {
                var sourceFile = new FileInfo(fileToCopy);
                var targetFilePath = Path.Combine(targetPath, Path.GetFileName(fileToCopy));
                var targetFile = new FileInfo(targetFilePath);
                // The target was emptied by the backup step, so every file is expected to be new.
                // A file that already exists, such as the Database.sdf that GetFiles never moves,
                // is left alone even though overwrite is true.
                if (sourceFile.Exists && !targetFile.Exists)
                {
                    File.Copy(fileToCopy, targetFilePath, true);
                }
            }
        }

        private static void MoveFiles(string sourceDirectoryPath, string targetDirectoryPath)
        {
            var filesToMove = GetFiles(sourceDirectoryPath);
            foreach (var fileToMovePath in filesToMove)
            {
                var fileToMove = new FileInfo(fileToMovePath);
                if (fileToMove.Exists && (!new FileInfo(Path.Combine(targetDirectoryPath, fileToMove.Name)).Exists))
                {
                    fileToMove.MoveTo(Path.Combine(targetDirectoryPath, fileToMove.Name));
                }
            }
        }

        /// <summary>
        /// Checks whether to replace the content of the updater's folders - i.e. whether the content of the current updater is
        /// old and wrong for the updater.
        /// </summary>
        /// <param name="updaterDirectory">The physical directory of the updater, content older than current sub - directories should be replaced.</param>
        /// <param name="pathsToIncoming">The physcial directories to the new files</param>
        /// <param name="thisVersion">Current version of this updater.</param>
        /// <returns>
        /// True if the updater's sub directories files should be replaced, otherwise false.
        /// </returns>
        private static bool ShouldUpdateLocalFolder(string updaterDirectory, string[] pathsToIncoming, Version thisVersion)
        {
            // making sure that we are running the correct updater, if the version of the updater does not match then it will result in false
            var updateAssembly = Path.Combine(updaterDirectory, PathToUpdater, "FM.Update.dll");
            // Replaces nothing unless the installed FM.Update.dll has a file version equal to this
            // version. A missing or unparsable FileVersion does not match.
            Version updaterVersion;
            if (!(new FileInfo(updateAssembly)).Exists ||
                    !Version.TryParse(FileVersionInfo.GetVersionInfo(updateAssembly).FileVersion, out updaterVersion) ||
                    updaterVersion != thisVersion)
            {
                return false;
            }

            var pathIndex = 0;
            var shouldUpdate = false;
            // Stops as soon as one folder needs an update. Incoming folders with no local
            // counterpart are skipped.
            while (!shouldUpdate && pathIndex < pathsToIncoming.Length)
            {
                // if at least one directory in the updater's root directory has a FM.SomeFolder.dll, check their versions and act accordingly
                var relevantUpdatableFolder = Path.Combine(updaterDirectory, new DirectoryInfo(pathsToIncoming[pathIndex++]).Name);
                if (Directory.Exists(relevantUpdatableFolder))
                {
                    var files = GetFiles(relevantUpdatableFolder, "*.dll");
                    var fileIndex = 0;
                    while (!shouldUpdate && fileIndex < files.Length)
                    {
                        // Stops at the first library older than this version. A single older dll
                        // in any whitelisted folder is enough to trigger a replace of every
                        // whitelisted folder. A dll with a missing or unparsable FileVersion is
                        // not counted as older.
                        Version fileVersion;
                        shouldUpdate = Version.TryParse(FileVersionInfo.GetVersionInfo(files[fileIndex++]).FileVersion, out fileVersion) &&
                            thisVersion > fileVersion;
                    }
                }
            }

            return shouldUpdate;
        }

        /// <summary>
        /// Run the extension once (the default value is true) or several times, should the extension be updated on an upgrade (false).
        /// </summary>
        public bool RunOnce { get { return true; } }

        /// <summary>
        /// Retrieating a file by a pattern while locating only the files and not the directories
        /// </summary>
        /// <param name="path"> The path to look for files from</param>
        /// <param name="searchPattern"> The search pattern - an optional value that defaults to *.*</param>
        /// <returns> An array containing path to the files that were found</returns>
        private static string[] GetFiles(string path, string searchPattern = null)
        {
            var files = new List<string>();
            // Database.sdf is excluded, so it is never moved, copied, deleted or version checked.
            // It stays in place through the whole replace.
            var filesNotToConsider = new[] { "Database.sdf" };

            // With no pattern, every file directly in the folder is listed. Subfolders are never
            // searched.
            var potentialFiles = string.IsNullOrWhiteSpace(searchPattern)
                ? Directory.GetFiles(path)
                : Directory.GetFiles(path, searchPattern);

            foreach (var potentialFile in potentialFiles)
            {
                var file = new FileInfo(potentialFile);
                if (!filesNotToConsider.Contains(file.Name))
                {
                    files.Add(potentialFile);
                }
            }

            return files.ToArray();
        }

        /// <summary>
        /// Writes to a temporary log under the temp directory
        /// </summary>
        /// <param name="name">
        /// The name of the file to save
        /// </param>
        /// <param name="message">
        /// The messege to save
        /// </param>
        /// <param name="append">
        /// Whether to append to a file or rewrite it
        /// </param>
        private static void WriteToTemp(string name, string message, bool append = true)
        {
            var fullPath = Path.Combine(Path.GetTempPath(), name);
            // The file is opened and closed for each message, so each line is flushed to disk even
            // if a later step fails.
            using (var writer = new StreamWriter(fullPath, append))
            {
                writer.WriteLine(message);
                writer.Flush();
            }
        }
    }
}
