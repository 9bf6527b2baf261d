/*
 * Tests an update extension by building fake updater folders in a temp root, running the extension
 * on them and checking the files, file versions and log lines it leaves. WriteUpdater, WriteDll
 * and WriteFile lay out the source and updater folders, with DLLs whose file version is chosen by
 * the test. The extension is reached either through a MEF container, as a host would find it, or
 * through its constructor with a given source folder and version. FileNames, FileVersion and the
 * RecordingLogger read the results back for the asserts.
 */
namespace UpdateUtilitiesAndAppsIfOlderExtension.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;

    using FM.Update.Extensions;

    using Xunit;

    /// <summary>
    /// Every run writes the same log in the temp folder, so all tests stay in this one class and
    /// never run in parallel.
    /// </summary>
    public class UpdateUpdaterUtilitiesAndAppsIfOlderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty temp root,
        /// which Dispose removes.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Only a path; the folder is made by the first write into it, so a test can run before it
        /// exists.
        /// </summary>
        private readonly string updater;

        private readonly RecordingLogger log = new RecordingLogger();

        public UpdateUpdaterUtilitiesAndAppsIfOlderTests()
        {
            this.updater = Path.Combine(this.root, "updater");
        }

        public void Dispose()
        {
            // Removes the whole tree in one recursive call. The FM.Updater source folder lies
            // outside this root and is removed by its own test.
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void HostFindsExtensionAsUpdateExtension()
        {
            // MEF's GetExportedValue throws unless exactly one export matches, so this also checks
            // that the assembly exports a single IUpdateExtension.
            var extension = NewContainer().GetExportedValue<IUpdateExtension>();

            Assert.IsAssignableFrom<IUpdateUpdaterUtilitiesAndAppsIfOlder>(extension);
            // The two-argument Run, which a host without the updater folder would call, is
            // expected to throw.
            Assert.Throws<NotImplementedException>(() => extension.Run(this.log, String.Empty));
        }

        [Fact]
        public void RunAsHostReplacesOlderFolderAndKeepsBackup()
        {
            // The MEF-made extension gets no source or version, so the test puts its source in
            // FM.Updater next to the extension's assembly and uses that assembly's version.
            var assembly = typeof(UpdateUpdaterUtilitiesAndAppsIfOlder).Assembly;
            var version = assembly.GetName().Version.ToString();
            var source = Path.Combine(Path.GetDirectoryName(assembly.Location), "FM.Updater");
            // The source folder is beside the test binaries, not in the temp root, so it is
            // removed here even when an assert fails.
            try
            {
                WriteDll(Path.Combine(source, "FM.Update.ConsoleApp", "App.dll"), version);
                WriteFile(Path.Combine(source, "FM.Update.ConsoleApp", "new.txt"));
                WriteFile(Path.Combine(source, "Other", "new.txt"));
                this.WriteUpdater(version, "0.9.0.0");
                // A file only in the target; the asserts below expect it to stay in place and not
                // be moved to the backup.
                WriteFile(Path.Combine(this.updater, "FM.Update.ConsoleApp", "Database.sdf"));
                // Other has no DLL, so its old.txt is expected to stay and the source's new.txt
                // not to be copied.
                WriteFile(Path.Combine(this.updater, "Other", "old.txt"));
                var extension = (IUpdateUpdaterUtilitiesAndAppsIfOlder)NewContainer().GetExportedValue<IUpdateExtension>();

                Assert.True(extension.Run(this.log, String.Empty, this.updater));

                var target = Path.Combine(this.updater, "FM.Update.ConsoleApp");
                var backup = Path.Combine(target, "Version_previous_to_" + version + "_backup");
                // Ordinal order, so the list is App.dll, Database.sdf, new.txt: old.txt has gone
                // to the backup.
                Assert.Equal(new[] { "App.dll", "Database.sdf", "new.txt" }, FileNames(target));
                Assert.Equal(version, FileVersion(Path.Combine(target, "App.dll")));
                Assert.Equal(new[] { "App.dll", "old.txt" }, FileNames(backup));
                Assert.Equal(new[] { "old.txt" }, FileNames(Path.Combine(this.updater, "Other")));
                Assert.Equal("LogStart", this.log.Lines[0]);
                // The log must open with LogStart and close with the success message.
                Assert.Equal("Replace was successful", this.log.Lines[this.log.Lines.Count - 1]);
            }
            finally
            {
                Directory.Delete(source, true);
            }
        }

        [Fact]
        public void RunWithGivenSourceAndVersionUsesThatVersion()
        {
            var source = Path.Combine(this.root, "source");
            WriteDll(Path.Combine(source, "FM.Update.Meta", "App.dll"), "2.0.0.0");
            this.WriteUpdater("2.0.0.0", "1.5.0.0", "FM.Update.Meta");
            var extension = new UpdateUpdaterUtilitiesAndAppsIfOlder(source, new Version(2, 0, 0, 0));

            Assert.True(extension.Run(this.log, String.Empty, this.updater));

            var target = Path.Combine(this.updater, "FM.Update.Meta");
            Assert.Equal("2.0.0.0", FileVersion(Path.Combine(target, "App.dll")));
            Assert.Equal("1.5.0.0", FileVersion(Path.Combine(target, "Version_previous_to_2.0.0.0_backup", "App.dll")));
        }

        [Fact]
        public void RunDoesNothingWhereItMustNotAct()
        {
            var source = Path.Combine(this.root, "source");
            WriteDll(Path.Combine(source, "FM.Update.ConsoleApp", "App.dll"), "2.0.0.0");
            // The cases below share one extension and run in order, each building on the folder
            // the last one left.
            var extension = new UpdateUpdaterUtilitiesAndAppsIfOlder(source, new Version(2, 0, 0, 0));

            // No updater folder
            Assert.False(extension.Run(this.log, String.Empty, this.updater));

            // FM.Update.dll of another version
            this.WriteUpdater("1.0.0.0", "0.9.0.0");
            Assert.False(extension.Run(this.log, String.Empty, this.updater));
            Assert.Equal("0.9.0.0", FileVersion(Path.Combine(this.updater, "FM.Update.ConsoleApp", "App.dll")));

            // No DLL older than the version
            Directory.Delete(this.updater, true);
            this.WriteUpdater("2.0.0.0", "2.0.0.0");
            Assert.False(extension.Run(this.log, String.Empty, this.updater));
            Assert.Equal(new[] { "App.dll", "old.txt" }, FileNames(Path.Combine(this.updater, "FM.Update.ConsoleApp")));

            // A DLL with no file version, in a folder and as FM.Update.dll
            WriteFile(Path.Combine(this.updater, "FM.Update.ConsoleApp", "Native.dll"));
            // WriteFile leaves text in Native.dll, so it has no file version; Run must still
            // return false.
            Assert.False(extension.Run(this.log, String.Empty, this.updater));
            // Overwrites FM.Update.dll with text, so the updater's own version can't be read
            // either.
            WriteFile(Path.Combine(this.updater, "FM.Update", "FM.Update.dll"));
            Assert.False(extension.Run(this.log, String.Empty, this.updater));
        }

        [Fact]
        public void RunPutsBackOldFilesWhenCopyFails()
        {
            var source = Path.Combine(this.root, "source");
            WriteDll(Path.Combine(source, "FM.Update.ConsoleApp", "App.dll"), "2.0.0.0");
            // The Meta source has meta.txt with "new" plus two more files, one of which can't be
            // copied.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(source, "FM.Update.Meta")).FullName, "meta.txt"), "new");
            WriteFile(Path.Combine(source, "FM.Update.Meta", "a.txt"));
            WriteFile(Path.Combine(source, "FM.Update.Meta", "blocked.txt"));
            this.WriteUpdater("2.0.0.0", "1.0.0.0");
            var meta = Path.Combine(this.updater, "FM.Update.Meta");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(meta).FullName, "meta.txt"), "old");
            // A folder named blocked.txt in the target makes the copy of the file of that name
            // fail.
            Directory.CreateDirectory(Path.Combine(meta, "blocked.txt"));
            var extension = new UpdateUpdaterUtilitiesAndAppsIfOlder(source, new Version(2, 0, 0, 0));

            Assert.False(extension.Run(this.log, String.Empty, this.updater));

            // After the failure only meta.txt, with its old text, is left among the top-level
            // files; a.txt must not stay behind.
            Assert.Equal(new[] { "meta.txt" }, FileNames(meta));
            Assert.Equal("old", File.ReadAllText(Path.Combine(meta, "meta.txt")));
            Assert.StartsWith("Replace threw an exception", this.log.Lines[this.log.Lines.Count - 1]);
        }

        private static CompositionContainer NewContainer()
        {
            // An AssemblyCatalog over the extension's assembly, not the DirectoryCatalog a host
            // uses, so the test needs no extensions folder.
            return new CompositionContainer(new AssemblyCatalog(typeof(UpdateUpdaterUtilitiesAndAppsIfOlder).Assembly));
        }

        /// <summary>
        /// Writes FM.Update/FM.Update.dll of the updater's version, and a DLL of the older version
        /// with a text file in the given folder.
        /// </summary>
        private void WriteUpdater(string updaterVersion, string olderVersion, string folder = "FM.Update.ConsoleApp")
        {
            // The updater's version is read from FM.Update/FM.Update.dll.
            WriteDll(Path.Combine(this.updater, "FM.Update", "FM.Update.dll"), updaterVersion);
            WriteDll(Path.Combine(this.updater, folder, "App.dll"), olderVersion);
            WriteFile(Path.Combine(this.updater, folder, "old.txt"));
        }

        private static void WriteDll(string path, string fileVersion)
        {
            var builder = new PersistedAssemblyBuilder(new AssemblyName(Path.GetFileNameWithoutExtension(path)), typeof(object).Assembly);
            // The tests read the version back with FileVersionInfo and expect the value set in
            // this attribute.
            builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { fileVersion }));
            builder.DefineDynamicModule(Path.GetFileName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            builder.Save(path);
        }

        private static void WriteFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The content is the path text, not a PE file, so a .dll written this way has no file
            // version.
            File.WriteAllText(path, path);
        }

        private static string FileVersion(string path)
        {
            // Null for a file without version data, as WriteFile makes.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        private static string[] FileNames(string folder)
        {
            var names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
            // Ordinal sort puts upper case first, so "App.dll" comes before "Database.sdf" and
            // then "new.txt", giving the asserts a fixed order.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        private class RecordingLogger : IExtensionsLogger
        {
            /// <summary>
            /// Records calls in order; LogStart is stored as the word "LogStart" so tests can check
            /// the first and last lines.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            public void LogStart()
            {
                this.Lines.Add("LogStart");
            }

            public void LogProgress(string message)
            {
                this.Lines.Add(message);
            }
        }
    }
}
