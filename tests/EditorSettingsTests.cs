/*
 * Each test gets its own instance, because xUnit makes a new instance per test and calls Dispose
 * after it. The constructor points the process-wide user-settings folder at a new temporary
 * directory and clears the cached settings, so every read comes only from files that test wrote.
 * Changed builds one object with edits in several sections. The tests write it through the
 * non-public writer, damage its files, or hand it straight to the play-mode copy step, then check
 * what the cached getter gives back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LORVIBEXEditor.AwsTypes;
using LORVIBEXEditor.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORVIBEX.Tests
{
    /// <summary>
    /// The editor's user settings: written one JSON file per public field under the user-settings folder and
    /// read back, the settings page's way (LORVIBEXUserSettings.WriteUserSettings, then LORVIBEXSettings.userSettings,
    /// which reads them when unset); and handed to the player through PlayerPrefs on entering play mode.
    /// </summary>
    public class EditorSettingsTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits) keeps the folder name unique, so runs never share
        /// or inherit files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lorvibex-usersettings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Taken at construction, before the constructor overwrites the static, so Dispose can put
        /// the earlier folder back.
        /// </summary>
        readonly string previousFolder = LORVIBEXUserSettings.userSettingsFolderPath;

        public EditorSettingsTests()
        {
            LORVIBEXUserSettings.userSettingsFolderPath = folder;
            // Without this, the getter could return an object cached by an earlier test instead of
            // reading the new, empty folder.
            LORVIBEXSettings.userSettings = null;
        }

        public void Dispose()
        {
            LORVIBEXUserSettings.userSettingsFolderPath = previousFolder;
            // Cleared again so later tests don't see this test's settings object.
            LORVIBEXSettings.userSettings = null;
            // The folder exists only if the test wrote into it, hence the check; the delete is
            // recursive because it holds one file per field.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        // Write and read are internal to the editor, as in Unity's package; the settings page calls them.
        static void Write(LORVIBEXUserSettings settings) =>
            typeof(LORVIBEXUserSettings).GetMethod("WriteUserSettings", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { settings });

        static LORVIBEXUserSettings Changed()
        {
            var settings = new LORVIBEXUserSettings();
            settings.debugSettings.recordTraces = true;
            settings.debugSettings.saveProgress = false;
            settings.debugSettings.accountName = "tester";
            settings.debugSettings.syncedentities_debug_level = LORVIBEXSettings.DEBUG_OPTIONS.DEBUG;
            settings.deployEnv.backendType = DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL;
            settings.deployEnv.CustomURI = "https://game.example.test/";
            settings.aws.profile = "dev";
            settings.aws.regions = new List<string> { "eu-west-3", "us-east-1" };
            var stack = new StackIdentifier("game", "eu-west-3");
            settings.serverSettings.selectedStack = stack;
            // The entry is keyed by the same identifier that is selected; the read-back test finds
            // it by the string "eu-west-3:game".
            settings.serverSettings.stackSettings[stack] = new LorvibexServerStackSettings { identifier = stack, Memory = 2048, PublicIp = "host.example.test" };
            settings.envVars.Add(Tuple.Create("MODE", "test"));
            settings.localServerSettings.Count = 3;
            settings.localDockerSettings.BaseLorvibexPort = 9090;
            return settings;
        }

        [Fact]
        public void UserSettingsAreWrittenOneFilePerFieldAndReadBack()
        {
            var written = Changed();
            Write(written);

            // Both sides are sorted, so order doesn't matter but any extra or missing file fails:
            // the file names must be exactly the public instance field names.
            var fields = typeof(LORVIBEXUserSettings).GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name).OrderBy(n => n);
            Assert.Equal(fields, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            // Each file is a JSON object of that field's contents, so the debug section's file
            // carries accountName as a property.
            Assert.Equal("tester", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "debugSettings")))["accountName"]);

            var read = LORVIBEXSettings.userSettings;
            // NotSame shows the getter built a new object from the files rather than keeping the
            // written one; Equals then compares them by value.
            Assert.NotSame(written, read);
            Assert.True(read.Equals(written));
            Assert.Equal("tester", read.debugSettings.accountName);
            Assert.Equal(LORVIBEXSettings.DEBUG_OPTIONS.DEBUG, read.debugSettings.syncedentities_debug_level);
            Assert.Equal(DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL, read.deployEnv.backendType);
            Assert.Equal(new[] { "eu-west-3", "us-east-1" }, read.aws.regions);
            Assert.Equal(new StackIdentifier("game", "eu-west-3"), read.serverSettings.selectedStack);
            Assert.Equal(2048, read.serverSettings.stackSettings["eu-west-3:game"].Memory);
            Assert.Equal("host.example.test", read.serverSettings.stackSettings["eu-west-3:game"].PublicIp);
            Assert.Equal(Tuple.Create("MODE", "test"), read.envVars.Single());
            Assert.Equal(3, read.localServerSettings.Count);
            Assert.Equal(9090, read.localDockerSettings.BaseLorvibexPort);
        }

        [Fact]
        public void AnUnreadableFileLeavesOnlyItsFieldAtTheDefault()
        {
            Write(Changed());
            // One file is made unparseable and another removed, so both failure cases are read in
            // the same pass.
            File.WriteAllText(Path.Combine(folder, "aws"), "{ not json");
            File.Delete(Path.Combine(folder, "localServerSettings"));

            var read = LORVIBEXSettings.userSettings;
            // The broken and missing fields fall back to a fresh instance's values (profile null,
            // Count 1), while the untouched fields keep what was written.
            Assert.Null(read.aws.profile);
            Assert.Equal(1, read.localServerSettings.Count);
            Assert.Equal("tester", read.debugSettings.accountName);
            Assert.Equal(9090, read.localDockerSettings.BaseLorvibexPort);
        }

        [Fact]
        public void WithNoFolderTheDefaultsAreRead()
        {
            // Nothing is written here and the folder is never created, so the read must give the
            // same values as a new instance.
            Assert.True(LORVIBEXSettings.userSettings.Equals(new LORVIBEXUserSettings()));
        }

        // Entering play mode copies the debug settings into the PlayerPrefs keys the player reads (LORVIBEXPlayerSettings).
        [Fact]
        public void TheDebugSettingsReachThePlayerSettings()
        {
            // Assigning the cache directly skips the files entirely; UpdatePlayerPrefs is found by
            // reflection and invoked as a static method with no arguments.
            LORVIBEXSettings.userSettings = Changed();
            var autoSettings = typeof(LORVIBEXUserSettings).Assembly.GetType("LORVIBEXEditor.Settings.AutoSettings");
            autoSettings.GetMethod("UpdatePlayerPrefs").Invoke(null, null);

            Assert.False(LORVIBEXPlayerSettings.saveProgress);
            Assert.True(LORVIBEXPlayerSettings.newAccount);
            Assert.Equal("tester", LORVIBEXPlayerSettings.accountName);
        }
    }
}
