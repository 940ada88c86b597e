/*
 * Keeps the held-mail badge out of the notification area's overflow: Windows saves each icon under
 * HKCU\Control Panel\NotifyIconSettings with its first tooltip, and shows it on the taskbar when
 * IsPromoted is 1.
 */
using System;
using Microsoft.Win32;

namespace Gauntlet.OutlookAddIn
{
    internal static class TrayPin
    {
        /// <summary>Promotes every icon whose saved tooltip starts with the text; answers how many.</summary>
        internal static int Promote(string tooltipStart)
        {
            int promoted = 0;
            using (RegistryKey icons = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings"))
            {
                if (icons == null) return 0;
                foreach (string name in icons.GetSubKeyNames())
                    using (RegistryKey icon = icons.OpenSubKey(name, true))
                    {
                        string tip = icon?.GetValue("InitialTooltip") as string;
                        if (tip == null || !tip.StartsWith(tooltipStart, StringComparison.Ordinal)) continue;
                        icon.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                        promoted++;
                    }
            }
            return promoted;
        }
    }
}
