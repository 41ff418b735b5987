using System;

namespace LORVIBEXEditor.Settings
{
    /// <summary>
    /// Serialized with the user settings, so renaming fields drops stored values. Ports are bases:
    /// the editor addresses server i at BaseLorvibexPort + i.
    /// </summary>
    [System.Serializable]
    public class LocalServerSettings
    {
        public bool UseRedis;
        public int Count = 1;
        public int Seeds = 1;
        public int BaseLorvibexPort = 8282;
        public bool KillToRestart = false;
        public int BaseAkkaClusterPort = 2551;
        public int MaxJournalSize = 1000;
        public int PassivateTimeout = 100;
        public bool EnableQuic = false;
        public int BaseLorvibexQuicPort = 1100;
        public bool AdverseConditions = false;
    }
}
