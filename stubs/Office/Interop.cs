/*
 * Stand-in for the Office interop assemblies (Extensibility, Microsoft.Office.Core and
 * Microsoft.Office.Interop.Outlook), which NuGet does not serve: only the types and members the
 * add-in and the stand-in Outlook use. stubs/OutlookHost implements them.
 */
using System;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1 }

    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl { string Id { get; } }

    /// <summary>
    /// This stub's ICTPFactory has no members, but Office's offers CreateCTP to make a custom task
    /// pane, so an add-in given this factory cannot create a pane.
    /// </summary>
    public interface ICTPFactory { }

    public interface ICustomTaskPaneConsumer { void CTPFactoryAvailable(ICTPFactory CTPFactoryInst); }

    public interface COMAddIn { object Object { get; set; } }
}

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderInbox = 6, olFolderJunk = 23 }

    public interface Application
    {
        string Version { get; }
        NameSpace Session { get; }
        Inspector ActiveInspector();
        Explorer ActiveExplorer();
    }

    public interface NameSpace { string CurrentProfileName { get; } }

    public interface Inspector { object CurrentItem { get; } }

    public interface Explorer { Selection Selection { get; } }

    public interface Selection
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface MailItem
    {
        PropertyAccessor PropertyAccessor { get; }
        string SenderEmailAddress { get; }
        AddressEntry Sender { get; }
        string Subject { get; }
        string Body { get; }
        string HTMLBody { get; }
        object Parent { get; }
        object Move(MAPIFolder DestFldr);
    }

    public interface PropertyAccessor { object GetProperty(string SchemaName); }

    public interface AddressEntry { ExchangeUser GetExchangeUser(); }

    public interface ExchangeUser { string PrimarySmtpAddress { get; } }

    public interface MAPIFolder
    {
        Store Store { get; }
        string Name { get; }
    }

    public interface Store { MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType); }
}
