/*
 * Shows a Windows toast notification for an unpackaged app by calling WinRT directly through COM
 * vtables. Show starts a background MTA thread that runs ShowCore and logs any exception instead
 * of throwing it. On first use, ShowCore registers the app user model ID in the current user's
 * registry. It then creates a notifier for that ID, loads escaped toast XML into an XmlDocument,
 * builds a ToastNotification from it and shows it. Finally it releases every COM pointer it
 * obtained.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace ValdaTec.Scenery;

public sealed class WindowsToastNotifier(Action<string> log) : ISceneryNotifier
{
    /// <summary>Показ уведомлений у не-packaged приложения требует AUMID, зарегистрированного в
    /// реестре пользователя; без него ShowToast не падает, уведомление просто не появляется.</summary>
    public const string UnpackagedAumid = "CybeDex.Tracker";
    private const string DisplayName = "CybeDex Tracker";
    private static int _registered;

    public void Show(string title, string body)
    {
        // On any other operating system the call does nothing.
        if (!OperatingSystem.IsWindows()) return;
        // Отдельный MTA-поток: поток UI не трогаем.
        var thread = new Thread(() =>
        {
            try { ShowCore(title, body); }
            catch (Exception e) { log($"Сценарии: уведомление не показано — {e.GetType().Name}: {e.Message}"); }
        })
        { IsBackground = true, Name = "scenery-toast" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    private static string Aumid()
    {
        // Exchange sets the flag before registering, so only the first call in the process writes
        // the registry key, even if that write throws.
        if (Interlocked.Exchange(ref _registered, 1) == 0) RegisterAumid();
        return UnpackagedAumid;
    }

    private static void RegisterAumid()
    {
        // The key lives under the current user's Software\Classes\AppUserModelId. IconUri is set
        // only when app.ico exists in the application's base directory.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\AppUserModelId\" + UnpackagedAumid);
        key.SetValue("DisplayName", DisplayName);
        var icon = Path.Combine(AppContext.BaseDirectory, "app.ico");
        if (File.Exists(icon)) key.SetValue("IconUri", icon);
    }

    /// <summary>Разметка тоста. Значения экранируются: в заголовке бывают скобки и кавычки.</summary>
    internal static string ToastXml(string title, string body) =>
        "<toast><visual><binding template=\"ToastGeneric\">" +
        $"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(body)}</text>" +
        "</binding></visual></toast>";

    /// <summary>WinRT через COM: ToastNotificationManager → XmlDocument → ToastNotification.
    /// Только COM-вызовы по таблицам виртуальных методов интерфейсов.</summary>
    private static void ShowCore(string title, string body)
    {
        // The result is kept so that the finally block uninitialises only after success, which
        // includes S_FALSE for a thread that was already initialised.
        var init = RoInitialize(1); // RO_INIT_MULTITHREADED
        // All pointers start at zero so the finally releases only those actually obtained. A
        // failing Check anywhere jumps straight there.
        nint managerStatics = 0, notifier = 0, xmlInsp = 0, xmlDoc = 0, xmlDocIO = 0, factory = 0, toast = 0;
        try
        {
            var aumid = Aumid();
            Check(GetFactory("Windows.UI.Notifications.ToastNotificationManager",
                IID_IToastNotificationManagerStatics, out managerStatics));
            using (var appId = new HString(aumid))
                Check(Call<CreateNotifierWithId>(managerStatics, 7)(managerStatics, appId.Handle, out notifier));

            using (var xmlClass = new HString("Windows.Data.Xml.Dom.XmlDocument"))
                Check(RoActivateInstance(xmlClass.Handle, out xmlInsp));
            // The activated instance is queried twice: IXmlDocumentIO supplies LoadXml, and
            // IXmlDocument is the type the toast factory takes. Each query adds a reference that
            // the finally releases.
            Check(Marshal.QueryInterface(xmlInsp, in IID_IXmlDocumentIO, out xmlDocIO));
            using (var xml = new HString(ToastXml(title, body)))
                Check(Call<LoadXml>(xmlDocIO, 6)(xmlDocIO, xml.Handle)); // IXmlDocumentIO::LoadXml
            Check(Marshal.QueryInterface(xmlInsp, in IID_IXmlDocument, out xmlDoc));

            Check(GetFactory("Windows.UI.Notifications.ToastNotification",
                IID_IToastNotificationFactory, out factory));
            Check(Call<CreateToast>(factory, 6)(factory, xmlDoc, out toast)); // IToastNotificationFactory::CreateToastNotification
            Check(Call<ShowToast>(notifier, 6)(notifier, toast)); // IToastNotifier::Show
        }
        finally
        {
            // Pointers are released in reverse order of acquisition.
            foreach (var p in new[] { toast, factory, xmlDoc, xmlDocIO, xmlInsp, notifier, managerStatics })
                if (p != 0) Marshal.Release(p);
            if (init >= 0) RoUninitialize(); // при ошибке инициализации снимать нечего
        }
    }

    /// <summary>IIDs: manager statics — 50ac103f-d235-4598-bbef-98fe4d1a3ad4;
    /// notification factory — 04124b20-82c6-4229-b109-fd9ed4662b53;
    /// IXmlDocumentIO — 6cd0e74e-ee65-4489-9ebf-ca43e87ba637;
    /// IXmlDocument — f7f3a506-1e87-42d6-bcfb-b8c809fa5494.</summary>
    private static readonly Guid IID_IToastNotificationManagerStatics = new("50AC103F-D235-4598-BBEF-98FE4D1A3AD4");
    private static readonly Guid IID_IToastNotificationFactory = new("04124B20-82C6-4229-B109-FD9ED4662B53");
    private static readonly Guid IID_IXmlDocumentIO = new("6CD0E74E-EE65-4489-9EBF-CA43E87BA637");
    /// <summary>Интерфейсный IID IXmlDocument: RoActivateInstance возвращает IInspectable (xmlInsp),
    /// QueryInterface(xmlInsp, этот IID) даёт IXmlDocument.</summary>
    private static readonly Guid IID_IXmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");

    [DllImport("combase.dll")] private static extern int RoInitialize(int initType);
    [DllImport("combase.dll")] private static extern void RoUninitialize();
    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);
    [DllImport("combase.dll")]
    private static extern int RoActivateInstance(nint activatableClassId, out nint instance);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, uint length, out nint hstring);
    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    private sealed class HString : IDisposable
    {
        public nint Handle;
        /// <summary>
        /// The length passed is the UTF-16 length that WindowsCreateString expects. A failed
        /// creation throws, and no handle is left to delete.
        /// </summary>
        public HString(string s) => Check(WindowsCreateString(s, (uint)s.Length, out Handle));
        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { if (Handle != 0) WindowsDeleteString(Handle); Handle = 0; }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateNotifierWithId(nint self, nint appId, out nint notifier);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateToast(nint self, nint content, out nint toast);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int LoadXml(nint self, nint xml);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ShowToast(nint self, nint toast);

    private static int GetFactory(string cls, Guid iid, out nint factory)
    {
        using var h = new HString(cls);
        return RoGetActivationFactory(h.Handle, iid, out factory);
    }

    /// <summary>
    /// Only negative HRESULTs are failures; S_FALSE and other positive codes pass through.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

    /// <summary>
    /// The first pointer-sized value of a COM object is its vtable pointer, and the method pointer
    /// sits slot times the pointer size into the vtable. For example, slot 6 is at byte 48 in a
    /// 64-bit process.
    /// </summary>
    private static T Call<T>(nint obj, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * nint.Size));
}
