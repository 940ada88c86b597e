/*
 * The user's settings, kept in one JSON file beside the log: %LocalAppData%\Gauntlet\settings.json.
 * The link from the user's Gauntlet page gives Url and Key; until a file names a Url, the default
 * service address is used, so "Get my link" works before linking. DefaultUrl is a placeholder for
 * the service's public address.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Gauntlet.OutlookAddIn
{
    internal sealed class Settings
    {
        internal const string DefaultUrl = "https://gauntlet.example.com";

        private string _url;

        public string Url
        {
            get { return string.IsNullOrWhiteSpace(_url) ? DefaultUrl : _url; }
            set { _url = value; }
        }

        public string Key { get; set; }
        /// <summary>Ask before each report.</summary>
        public bool Confirm { get; set; } = true;
        /// <summary>Send a copy of the message so Gauntlet's filter learns from it.</summary>
        public bool Teach { get; set; } = true;
        /// <summary>The update version whose balloon was last shown.</summary>
        public string Notified { get; set; }
        /// <summary>When Updater.Due last let a background check run.</summary>
        public DateTime? LastUpdateCheck { get; set; }
        /// <summary>The held-mail window's size when it was last closed.</summary>
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }

        [JsonIgnore]
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Key);

        internal static string FilePath => Path.Combine(Path.GetDirectoryName(Connect.LogPath), "settings.json");

        /// <summary>The saved settings; the defaults when there is no file or it cannot be read.</summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
            catch (Exception ex)
            {
                Connect.Log("settings unreadable: " + ex.Message);
            }
            return new Settings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public static string NotifiedVersion
        {
            get { return Load().Notified; }
            set
            {
                Settings s = Load();
                s.Notified = value;
                s.Save();
            }
        }
    }
}
