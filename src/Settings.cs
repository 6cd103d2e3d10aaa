/*
 * Loads the program's settings once and hands the same object to every later caller. XmlSerializer
 * builds it through the default constructor, so a setting absent from Settings.xml keeps its
 * default below.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MzapService
{
    // The program's settings: Settings.xml beside the program, else the defaults.
    public class Settings
    {
        /// <summary>
        /// Set by the first getInstance call. Later changes to it, such as those the tests make,
        /// are seen by every later reader.
        /// </summary>
        private static Settings instance;

        public int InternetStreamReconnectTime { get; set; } = 5000;      // ms
        public int InternetStreamReconnectMaxErrors { get; set; } = 3;
        public int FileMaxErrors { get; set; } = 3;
        public string RestAddress { get; set; } = "http://localhost:8080/mzap";
        public string StatusAddress { get; set; } = "net.tcp://localhost:8081/status";
        public string PlaylistsFolder { get; set; } = "Playlists";          // beside the program, or a full path
        public string WorkspacesFolder { get; set; } = "Workspaces";        // beside the program, or a full path

        public static Settings getInstance()
        {
            if (instance == null)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");
                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        instance = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
                    }
                }
                else
                {
                    instance = new Settings();
                }
            }
            return instance;
        }
    }

    // Trace categories.
    public static class PlayerLog
    {
        /// <summary>
        /// Passed as the category argument of Trace.WriteLine, which puts it before the message.
        /// </summary>
        public const string Debug = "Debug";
        public const string Info = "Info";
        public const string Warning = "Warning";
    }
}
