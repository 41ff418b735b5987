// The runtime keeps process-wide state (Registry, DataStore.Instance, syncers, the engine's frame loop): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LORVIBEX.Tests
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using LORVIBEXEditor.Settings;
    using UnityEditor;
    using UnityEngine;

    /// <summary>The files the tests start from.</summary>
    static class TestFiles
    {
        /// <summary>The repository, found from this source file's path as compiled.</summary>
        public static string RepoRoot([System.Runtime.CompilerServices.CallerFilePath] string thisFile = "") =>
            Path.GetDirectoryName(Path.GetDirectoryName(thisFile));

        public static void CopyTree(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>A self-signed certificate with its key (Mono's own builder: the tests run on Mono, whose
        /// CertificateRequest throws PlatformNotSupported).</summary>
        public static X509Certificate2 SelfSignedCertificate(string subject)
        {
            const string monoSecurity = ", Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            var rsa = new RSACryptoServiceProvider(2048);
            dynamic b = Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509CertificateBuilder" + monoSecurity, true), (byte)3);
            b.SerialNumber = Guid.NewGuid().ToByteArray();
            b.IssuerName = b.SubjectName = subject;
            b.NotBefore = DateTime.UtcNow.AddDays(-1);
            b.NotAfter = DateTime.UtcNow.AddDays(1);
            b.SubjectPublicKey = rsa;
            b.Hash = "SHA256";
            byte[] der = b.Sign(rsa);
            dynamic p12 = Activator.CreateInstance(Type.GetType("Mono.Security.X509.PKCS12" + monoSecurity, true));
            p12.Password = "pw";
            p12.AddCertificate((dynamic)Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509Certificate" + monoSecurity, true), der));
            p12.AddPkcs8ShroudedKeyBag(rsa);
            return new X509Certificate2((byte[])p12.GetBytes(), "pw");
        }
    }

    /// <summary>
    /// A fresh copy of the example's project (its server objects and settings) opened in this process as the editor opens
    /// it: the current directory, Application.dataPath, the assets imported, the user settings kept in the copy. Dispose
    /// goes back to what was open before and deletes the copy.
    /// </summary>
    sealed class ExampleProject : IDisposable
    {
        public readonly string Folder;
        readonly string previousDirectory = Directory.GetCurrentDirectory();
        readonly string previousDataPath = Application.dataPath;
        readonly string previousUserFolder = LORVIBEXUserSettings.userSettingsFolderPath;

        public ExampleProject(string name)
        {
            Folder = Path.Combine(Path.GetTempPath(), "lorvibex-" + name + "-" + Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { "Libs", "Resources" })
                TestFiles.CopyTree(Path.Combine(TestFiles.RepoRoot(), "example", "Assets", folder), Path.Combine(Folder, "Assets", folder));
            Directory.SetCurrentDirectory(Folder);
            Application.dataPath = Path.Combine(Folder, "Assets").Replace('\\', '/');
            AssetDatabase.Refresh();
            LORVIBEXUserSettings.userSettingsFolderPath = Path.Combine(Folder, "UserSettings");
            LORVIBEXSettings.userSettings = new LORVIBEXUserSettings();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            Application.dataPath = previousDataPath;
            LORVIBEXUserSettings.userSettingsFolderPath = previousUserFolder;
            LORVIBEXSettings.userSettings = null; // read again from disk when next wanted
            AssetDatabase.Refresh();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
