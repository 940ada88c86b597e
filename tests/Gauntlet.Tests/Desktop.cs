using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Gauntlet.Tests
{
    /// <summary>
    /// A user's desktop for the add-in: its own %LocalAppData% folder, and an answer to each modal
    /// dialog a job opens, so that no test leaves one waiting. Seen keeps each dialog's text.
    /// </summary>
    public sealed class Desktop : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "gauntlet-home-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Seen = new List<string>();
        public Action<Form> Answer = f => f.DialogResult = DialogResult.Yes;
        private readonly Timer _timer = new Timer { Interval = 50 };

        public Desktop()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            _timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    Seen.Add(f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f) as string ?? f.Text);
                    Answer(f);
                }
            };
            _timer.Start();
        }

        /// <summary>Lets the UI thread run until the condition holds, or fails after ten seconds.</summary>
        public static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("the add-in did not get there");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static IEnumerable<T> Find<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Find<T>(c)));

        public void Dispose()
        {
            _timer.Dispose();
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
        }
    }
}
