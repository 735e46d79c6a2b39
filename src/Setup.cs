/*
 * Installs, detects and removes the launcher for the current user. Install checks that the chosen
 * folder is writable and refuses to continue while a launcher or game runs. It then copies the
 * running executable into the folder, writes launcher.json from the embedded default and any
 * existing file, and registers an uninstall entry and shortcuts. Running and LauncherRunning
 * detect live copies through a named mutex and process paths, and ForceClose kills those copies
 * before a retry. Uninstall deletes shortcuts, the registry entry and known files, then leaves a
 * hidden cmd process to remove the executable after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

#pragma warning disable IDE0051, IDE0060
namespace AlmeRen;

// 실행 파일이 설치 파일인지 게임 런처인지
internal static partial class Setup
{
    /// <summary>
    /// Under HKEY_CURRENT_USER, so registering and removing the entry needs no elevation; Register
    /// writes this key, DefaultDir reads it and Uninstall deletes it.
    /// </summary>
    private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALVINIX";
    public const string ExeName = "VALVINIX.exe";
    public const string Product = "VALVINIX";

    // 설치 파일로 도는 조건.
    public static bool IsSetup(string[] args) =>
        args.Contains("--setup") ||
        Path.GetFileName(Environment.ProcessPath ?? "")
            .StartsWith("VALVINIX-Setup", StringComparison.OrdinalIgnoreCase);

    // 이전에 설치한 폴더, 없으면 기본 폴더.
    public static string DefaultDir()
    {
        // Registry errors fall through to the default folder, so a damaged or unreadable key never
        // blocks setup.
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RegKey);
            // An empty InstallLocation counts as absent.
            if (k?.GetValue("InstallLocation") is string d && d != "") return d;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException) { }
        // Falls back to %LOCALAPPDATA%\Programs\VALVINIX.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", Product);
    }

    // 런처가 켜져 있는지. 단일 인스턴스 뮤텍스에 접근이 거부되면 켜져 있는 것으로 본다.
    public static bool LauncherRunning()
    {
        try
        {
            // The opened handle is disposed at once so this check doesn't itself keep the mutex
            // alive and make later checks read true.
            if (Mutex.TryOpenExisting("VALVINIX.Launcher.SingleInstance", out Mutex? m)) { m.Dispose(); return true; }
        }
        catch (UnauthorizedAccessException) { return true; }
        return false;
    }

    // 켜져 있는 런처와, 대상 폴더나 런처들의 폴더에서 도는 프로세스.
    public static List<Process> Running(string dir)
    {
        // The setup's own process is excluded because it may also be named VALVINIX.exe when run
        // from the install folder.
        int self = Environment.ProcessId;
        // The trailing backslash keeps prefix matching to whole folders, so C:\Games\VALVINIX\
        // doesn't match a process in C:\Games\VALVINIX2.
        var dirs = new List<string> { Path.GetFullPath(dir).TrimEnd('\\') + "\\" };
        var found = new Dictionary<int, Process>();
        // First pass: every process with the launcher's name, wherever it lives, plus its folder
        // for the second pass.
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            if (p.Id == self) continue;
            found[p.Id] = p;
            try
            {
                // MainModule throws Win32Exception on access denied and InvalidOperationException
                // if the process has exited; such processes are kept but contribute no folder.
                if (p.MainModule?.FileName is { } f)
                    dirs.Add(Path.GetDirectoryName(f)!.TrimEnd('\\') + "\\");
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        // Second pass: any other process whose executable sits under the target folder or a
        // running launcher's folder, such as a game started by it.
        foreach (Process p in Process.GetProcesses())
        {
            if (p.Id == self || found.ContainsKey(p.Id)) continue;
            try
            {
                if (p.MainModule?.FileName is { } f && dirs.Any(
                        d => f.StartsWith(d, StringComparison.OrdinalIgnoreCase)))
                    found[p.Id] = p;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        // Keying by Id removes duplicates between the two passes.
        return [.. found.Values];
    }

    // 켜져 있는 프로세스를 모두 강제로 끝내고, 단일 인스턴스 뮤텍스가 풀리기를 기다린다.
    public static void ForceClose(string dir)
    {
        foreach (Process p in Running(dir))
        {
            // Kill(true) ends the whole process tree; each process gets up to 5 seconds to exit,
            // and failures are ignored here because the final check catches survivors.
            try { p.Kill(true); p.WaitForExit(5000); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception
                or InvalidOperationException or NotSupportedException) { }
        }
        // The mutex may outlive the killed process briefly, so it is polled every 100 ms for up to
        // 5 seconds.
        var sw = Stopwatch.StartNew();
        while (LauncherRunning() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(100);
        // Rechecks both mutex and processes, so the caller only proceeds when everything is gone.
        if (LauncherRunning() || Running(dir).Count > 0)
            throw new InvalidOperationException(
                L.T("켜져 있는 런처나 게임을 종료하지 못했습니다. 작업 관리자에서 끈 뒤 다시 시작해 주세요."));
    }

    /// <summary>
    /// Reports progress as fractions 0.05, 0.3, 0.7 and 1.0 with a label, and returns the installed
    /// executable's path.
    /// </summary>
    public static string Install(string dir, IProgress<(double value, string label)> p)
    {
        p.Report((0.05, L.T("폴더를 준비하고 있습니다.")));
        // Creating and deleting a probe file proves write access before anything is copied or
        // killed; any failure becomes one user-facing InvalidOperationException.
        try
        {
            Directory.CreateDirectory(dir);
            string t = Path.Combine(dir, ".write_test");
            File.WriteAllText(t, "");
            File.Delete(t);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            throw new InvalidOperationException(L.T("이 폴더에는 설치할 수 없습니다. 다른 폴더를 골라 주세요."));
        }

        // 켜져 있는 런처나 게임이 있으면 덮어쓰기 전에 멈춘다.
        if (LauncherRunning() || Running(dir).Count > 0)
            throw new RunningException(L.T("런처나 게임이 켜져 있습니다. 계속하면 켜져 있는 런처와 게임을 강제로 종료한 뒤 설치합니다. 게임 중이었다면 접속이 끊깁니다."));

        // The running check must come before copying, because File.Move cannot replace an
        // executable that is in use.
        p.Report((0.3, L.T("런처를 복사하고 있습니다.")));
        string self = Environment.ProcessPath!;
        string dest = Path.Combine(dir, ExeName);
        // Skipped when setup already runs from the destination, since a file cannot be copied onto
        // itself.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(dest),
                           StringComparison.OrdinalIgnoreCase))
        {
            // Copying to a .new file first and then moving it over dest means a failed copy leaves
            // the previous executable in place.
            string tmp = dest + ".new";
            File.Copy(self, tmp, true);
            File.Move(tmp, dest, true);
        }

        // launcher.json은 기존 설정이 있으면 함께 넘겨 내장 설정과 합친다.
        string cfg = Path.Combine(dir, "launcher.json");
        // Without the embedded resource, launcher.json is left as it is.
        using (var src = typeof(Setup).Assembly.GetManifestResourceStream("launcher.json"))
        {
            if (src != null)
            {
                using var r = new StreamReader(src);
                // Passes null when no launcher.json exists yet.
                File.WriteAllText(cfg, Config.SetupJson(File.Exists(cfg) ? File.ReadAllText(cfg) : null,
                                                         r.ReadToEnd()));
            }
        }

        p.Report((0.7, L.T("바로 가기를 만들고 있습니다.")));
        Register(dir, dest);
        p.Report((1.0, L.T("설치를 마쳤습니다.")));
        return dest;
    }

    /// <summary>
    /// Writes the uninstall entry that makes the launcher appear in the system's program list, then
    /// the shortcuts.
    /// </summary>
    private static void Register(string dir, string exe)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)!)
        {
            k.SetValue("DisplayName", Product);
            // ",0" selects the first icon inside the executable.
            k.SetValue("DisplayIcon", exe + ",0");
            // ToString(3) gives major.minor.build, e.g. 1.4.2.
            k.SetValue("DisplayVersion", Config.LauncherVersion.ToString(3));
            k.SetValue("Publisher", Product);
            k.SetValue("URLInfoAbout", "https://game.example");
            k.SetValue("InstallLocation", dir);
            // Quoted so a path with spaces survives; --uninstall sends the launcher into
            // Uninstall.
            k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, e.g. a 52,428,800-byte executable gives 51200.
            k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        }
        foreach (string link in Shortcuts())
            Shortcut(link, exe, dir);
    }

    /// <summary>
    /// Install and Uninstall both use this list, so a shortcut added here is also removed on
    /// uninstall.
    /// </summary>
    private static IEnumerable<string> Shortcuts() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product + ".lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product + ".lnk"),
    ];

    /// <summary>
    /// Creates a .lnk through the shell's COM link object; every failure is swallowed so a missing
    /// shortcut never fails the install.
    /// </summary>
    private static void Shortcut(string path, string exe, string dir)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The cast to IShellLinkW performs a COM QueryInterface, which raises
            // InvalidCastException if the object doesn't support it.
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(exe);
            link.SetWorkingDirectory(dir);
            link.SetIconLocation(exe, 0);
            link.SetDescription(Product);
            ((IPersistFile)link).Save(path, true);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or IOException or UnauthorizedAccessException or InvalidCastException or ArgumentException) { }
    }

    // 제거. 런처와 받은 게임 파일을 지운다.
    public static int Uninstall()
    {
        // Returns 1 when the user declines or the launcher is running, 0 after removal.
        string dir = Config.InstallDir;
        if (MessageBox.Show(string.Format(
                L.T("{0} 런처와 받은 게임 파일을 지울까요? 캐릭터와 아이템은 서버에 있어 그대로 남습니다."), Product),
                Product, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1;
        // Unlike Install, this path never force-closes; it only asks the user to quit the
        // launcher.
        if (LauncherRunning())
        {
            MessageBox.Show(L.T("런처가 켜져 있습니다. 트레이에서 런처를 끈 뒤 다시 해 주세요."), Product);
            return 1;
        }

        // Each deletion is attempted separately so one failure doesn't stop the rest.
        foreach (string link in Shortcuts())
            try { File.Delete(link); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // 게임과 로그 폴더, 런처가 만든 파일을 지운다.
        try { Directory.Delete(Path.Combine(dir, "game"), true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        try { Directory.Delete(Path.Combine(dir, "logs"), true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The running executable cannot delete itself, so only the files beside it are removed
        // here.
        string self = Environment.ProcessPath!;
        // The .old name for the executable is added to the fixed list.
        foreach (string f in OwnFiles.Append($"{Path.GetFileName(self)}.old"))
            try { File.Delete(Path.Combine(dir, f)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // ping with -n 3 waits about two seconds so this process can exit before del removes the
        // executable; rmdir without /s only removes the folder if nothing else is left.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{self}\" & rmdir \"{dir}\"")
        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        MessageBox.Show(L.T("지웠습니다."), Product);
        return 0;
    }

    /// <summary>
    /// Files the launcher creates in the install folder; anything else there is left alone.
    /// </summary>
    private static readonly string[] OwnFiles =
        ["launcher.json", "launcher_state.json", "launcher_auth.bin", "launcher_id.txt", "launcher.log", "launcher.log.1"];

    /// <summary>
    /// A distinct subtype so callers can tell "already running" apart from other
    /// InvalidOperationException failures and offer ForceClose.
    /// </summary>
    public sealed class RunningException(string m) : InvalidOperationException(m);

    /// <summary>
    /// COM interface used to save the link to disk; methods must stay in this order because COM
    /// calls them by vtable slot, even though only Save is used.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("0000010b-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid id);
        /// <summary>
        /// PreserveSig returns the raw HRESULT, because IsDirty reports "not dirty" as a success
        /// code rather than an error.
        /// </summary>
        [System.Runtime.InteropServices.PreserveSig]
        int IsDirty();
        void Load([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string file, uint mode);
        void Save([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string file,
                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool remember);
        void SaveCompleted([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string file);
        void GetCurFile([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] out string file);
    }

    /// <summary>
    /// Shell link interface in vtable order; only SetPath, SetWorkingDirectory, SetIconLocation and
    /// SetDescription are called, but every slot must be declared.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder f, int cch, nint pfd, int flags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string dir);
        void GetArguments([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] StringBuilder path, int cch, out int idx);
        void SetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path, int idx);
        void SetRelativePath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string rel, int reserved);
        void Resolve(nint hwnd, int flags);
        void SetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string file);
    }
}
