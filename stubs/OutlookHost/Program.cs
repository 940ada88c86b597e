/*
 * Stand-in for Outlook, which can't be had here: it does Outlook's part for the add-in and no more.
 *   OutlookHost /register | /unregister   runs the add-in's COM registration functions, as regasm would
 *   OutlookHost --diagnose                prints what the add-in's COMAddIn object answers to Diagnose()
 *   OutlookHost MAILBOX                   the main window over MAILBOX/Inbox and MAILBOX/Junk (.eml files)
 * Outlook loads the add-in only when its key under Software\Microsoft\Office\Outlook\Addins says
 * LoadBehavior 3, makes it from its ProgId, and calls it in Outlook's order. A callback that
 * throws is logged to the console, as Outlook logs it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Win32;

namespace OutlookHost
{
    internal static class Program
    {
        private static readonly Assembly AddInAssembly = typeof(Gauntlet.OutlookAddIn.Connect).Assembly;

        [STAThread]
        internal static int Main(string[] args)
        {
            string first = args.FirstOrDefault() ?? "";
            if (first == "/register" || first == "/unregister")
            {
                Registration(first == "/register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute));
                Console.WriteLine("Done: " + first);
                return 0;
            }
            if (first == "--diagnose")
            {
                AddIn addIn = new AddIn();
                object connect = Load();
                if (connect == null) { Console.WriteLine("The add-in is not registered to load."); return 1; }
                Array custom = new object[0];
                ((IDTExtensibility2)connect).OnConnection(null, ext_ConnectMode.ext_cm_AfterStartup, addIn, ref custom);
                Console.WriteLine(Call(addIn.Object, "Diagnose"));
                return 0;
            }
            if (args.Length != 1) { Console.Error.WriteLine("usage: OutlookHost /register | /unregister | --diagnose | MAILBOX"); return 2; }
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(args[0], Load()));
            return 0;
        }

        /// <summary>Calls each registration function of that kind with its type, as regasm does.</summary>
        internal static void Registration(Type kind)
        {
            foreach (Type t in AddInAssembly.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(kind, false)) m.Invoke(null, new object[] { t });
        }

        /// <summary>The add-in made from the ProgId its key names, or null unless the key says LoadBehavior 3.</summary>
        internal static object Load()
        {
            using (RegistryKey addins = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins"))
            {
                string progId = addins?.GetSubKeyNames().FirstOrDefault(n =>
                {
                    using (RegistryKey k = addins.OpenSubKey(n)) return Equals(k.GetValue("LoadBehavior"), 3);
                });
                Type type = progId == null ? null : AddInAssembly.GetTypes().FirstOrDefault(t =>
                    string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase) && typeof(IDTExtensibility2).IsAssignableFrom(t));
                return type == null ? null : Activator.CreateInstance(type);
            }
        }

        /// <summary>Calls a callback by name, as the ribbon does through IDispatch; what it throws is logged.</summary>
        internal static object Call(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method).Invoke(target, args); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Outlook: the add-in's " + method + " failed: " + (ex.InnerException ?? ex).Message);
                return null;
            }
        }
    }

    /// <summary>The add-in's entry in Outlook's COM add-ins; the add-in publishes itself as Object.</summary>
    internal sealed class AddIn : COMAddIn
    {
        public object Object { get; set; }
    }

    /// <summary>The ribbon's handle on a control, passed to each callback.</summary>
    internal sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; }
    }

    internal sealed class PaneFactory : ICTPFactory { }
}
