/*
 * Finds, downloads and starts a newer add-in. The installer runs only when it is signed by
 * GALVEFEN: its signer certificate names GALVEFEN and the certificate's chain verifies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Gauntlet.Client;

namespace Gauntlet.OutlookAddIn
{
    internal static class Updater
    {
        internal static Version Current => typeof(Updater).Assembly.GetName().Version;

        /// <summary>True at most once a day; the time of the last check is kept with the settings.</summary>
        internal static bool Due()
        {
            Settings s = Settings.Load();
            if (s.LastUpdateCheck.HasValue && DateTime.UtcNow - s.LastUpdateCheck.Value < TimeSpan.FromDays(1)) return false;
            s.LastUpdateCheck = DateTime.UtcNow;
            s.Save();
            return true;
        }

        /// <summary>The newest add-in the service offers, or null unless it is newer than Current.</summary>
        internal static async Task<UpdateManifest> CheckAsync()
        {
            Settings s = Settings.Load();
            using (GauntletClient client = new GauntletClient(s.Url, s.Key))
            {
                UpdateManifest m = await client.GetLatestAddInAsync().ConfigureAwait(false);
                if (m == null || !Version.TryParse(m.Version, out Version v)) return null;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)) > Current ? m : null;
            }
        }

        /// <summary>Downloads the installer and answers its path; an installer not signed by GALVEFEN is deleted and refused.</summary>
        internal static async Task<string> FetchAsync(UpdateManifest m)
        {
            string path = Path.Combine(Path.GetTempPath(), "GauntletForOutlook-" + m.Version + ".msi");
            try
            {
                using (HttpClient http = new HttpClient())
                using (Stream download = await http.GetStreamAsync(m.Url).ConfigureAwait(false))
                using (FileStream file = File.Create(path))
                    await download.CopyToAsync(file).ConfigureAwait(false);
                if (!SignedByGalvefen(path))
                    throw new InvalidOperationException("The update is not signed by GALVEFEN, so it was not installed.");
                return path;
            }
            catch
            {
                File.Delete(path);
                throw;
            }
        }

        private static bool SignedByGalvefen(string path)
        {
            X509Certificate2 signer;
            try { signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
            catch (Exception) { return false; }
            using (X509Chain chain = new X509Chain())
                return signer.Subject.IndexOf("GALVEFEN", StringComparison.OrdinalIgnoreCase) >= 0 && chain.Build(signer);
        }

        internal static void Launch(string path)
        {
            Process.Start("msiexec.exe", "/i \"" + path + "\"");
        }
    }
}
