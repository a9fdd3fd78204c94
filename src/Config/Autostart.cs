using System.Xml.Linq;
using Microsoft.Win32;
using ValdaTec.Localization;
using ValdaTec.Msfs;

namespace ValdaTec.Config;

/// <summary>
/// Starting the tracker with Windows (the user's Run entry) and with MSFS (a Launch.Addon entry in
/// each installation's exe.xml). Both start it in the tray.
/// </summary>
public static class Autostart
{
    private const string EntryName = "CybeDex Tracker";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ValdaTec.exe");

    /// <summary>Whether Windows will start the tracker; off Windows, or when unreadable, the stored choice.</summary>
    public static bool GetStartWithWindows(bool stored)
    {
        if (!OperatingSystem.IsWindows()) return stored;
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(EntryName) is string && !DisabledByUser();
        }
        catch
        {
            return stored;
        }
    }

    public static AutostartResult SetStartWithWindows(bool on)
    {
        if (!OperatingSystem.IsWindows())
            return new(false, Loc.T("autostart.windowsFailed", ("message", new PlatformNotSupportedException().Message)));
        try
        {
            if (on && (Policy(Registry.LocalMachine) || Policy(Registry.CurrentUser)))
                return new(false, Loc.T("autostart.windowsDisabledByPolicy"));
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) run.SetValue(EntryName, $"\"{ExePath}\" --tray");
                else run.DeleteValue(EntryName, false);
            }
            // A pilot who switched the entry off in Windows' Startup list keeps it off: only they
            // can switch it back on there.
            if (on && DisabledByUser()) return new(false, Loc.T("autostart.windowsDisabledByUser"));
            return new(true, Loc.T(on ? "autostart.windowsOn" : "autostart.windowsOff"));
        }
        catch (Exception e)
        {
            return new(false, Loc.T("autostart.windowsFailed", ("message", e.Message)));
        }

        static bool Policy(RegistryKey hive)
        {
            using var key = hive.OpenSubKey(PolicyKey);
            return key?.GetValue("DisableCurrentUserRun") is int v && v != 0;
        }
    }

    /// <summary>Windows keeps the Startup list's switch as a binary value: an odd first byte is off.</summary>
    private static bool DisabledByUser()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return key?.GetValue(EntryName) is byte[] { Length: > 0 } b && (b[0] & 1) != 0;
    }

    /// <summary>
    /// Adds or removes the tracker's Launch.Addon in the exe.xml of every MSFS installation found
    /// (a folder MSFS has created by running once). Turning it on with none found fails.
    /// </summary>
    public static AutostartResult SetLaunchWithMsfs(bool on)
    {
        var dirs = CommunityLocator.Candidates().Select(c => c.UserCfg).Where(Directory.Exists).ToList();
        if (dirs.Count == 0)
            return on ? new(false, Loc.T("autostart.noMsfs")) : new(true, Loc.T("autostart.msfsOff", ("count", 0)));
        foreach (var dir in dirs)
        {
            try
            {
                EditExeXml(Path.Combine(dir, "exe.xml"), on);
            }
            catch (Exception e)
            {
                return new(false, Loc.T("autostart.exeXmlFailed", ("dir", dir), ("message", e.Message)));
            }
        }
        return new(true, Loc.T(on ? "autostart.msfsOn" : "autostart.msfsOff", ("count", dirs.Count)));
    }

    private static void EditExeXml(string path, bool on)
    {
        // Parsed from text: MSFS writes a Windows-1252 declaration that the XML reader won't load.
        var doc = File.Exists(path)
            ? XDocument.Parse(File.ReadAllText(path))
            : new XDocument(new XElement("SimBase.Document",
                new XAttribute("Type", "SimConnect"), new XAttribute("version", "1,0"),
                new XElement("Descr", "SimConnect"), new XElement("Filename", "SimConnect.xml"),
                new XElement("Disabled", "False")));
        var root = doc.Root ?? throw new InvalidDataException("exe.xml has no root element");
        root.Elements("Launch.Addon").Where(a => (string?)a.Element("Name") == EntryName).Remove();
        if (on)
            root.Add(new XElement("Launch.Addon",
                new XElement("Name", EntryName), new XElement("Disabled", "False"),
                new XElement("Path", ExePath), new XElement("CommandLine", "--tray")));
        var tmp = path + ".tmp";
        doc.Declaration = new XDeclaration("1.0", "utf-8", null);
        doc.Save(tmp);
        File.Move(tmp, path, true);
    }
}
