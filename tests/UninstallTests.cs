/*
 * Runs copies of Uninstall.exe with --remove under mono against a hand-made install folder and
 * registry keys in HKLM, then checks what the remover deleted or kept. The constructor creates the
 * target folder holding mail.txt, plus the uninstall key. Each test then adds the marker file and
 * a protocol handler as it needs, starts a copy, and pumps until the expected window title
 * appears, along with the target folder being gone where removal is expected. Dispose drops both
 * keys so the next test starts bare.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Uninstall.exe --remove run as its own process, as the uninstaller starts it, from a copy beside
/// an install folder laid out by hand.
/// </summary>
public sealed class UninstallTests : IDisposable {
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MittMail";
    const string ProtocolKey = @"Software\Classes\mittmail";
    readonly string root = Support.NewFolder();
    readonly string target;

    public UninstallTests() {
        target = Path.Combine(root, "Mitt Mail");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "mail.txt"), "mail");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey)) key.SetValue("DisplayName", "Mitt Mail");
    }

    public void Dispose() {
        // Passing false means a key the remover already deleted does not make cleanup throw.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(ProtocolKey, false);
    }

    void Handler(string folder) {
        // The open command names MittMail.exe in the given folder, so pointing it outside target
        // makes the key look like another program's.
        using (RegistryKey command = Registry.LocalMachine.CreateSubKey(ProtocolKey + @"\shell\open\command")) command.SetValue("", "\"" + Path.Combine(folder, "MittMail.exe") + "\" \"%1\"");
    }

    static bool Exists(string key) {
        using (RegistryKey found = Registry.LocalMachine.OpenSubKey(key)) return found != null;
    }

    string Copy(string folder) {
        Directory.CreateDirectory(folder);
        string copy = Path.Combine(folder, "Uninstall.exe");
        File.Copy(Path.Combine(Support.Bin, "Uninstall.exe"), copy);
        return copy;
    }

    string RemovalCopy() {
        // The copy sits in a uniquely named folder under root, beside target, so repeated runs
        // never collide on the file copy.
        return Copy(Path.Combine(root, "Mitt Mail.Uninstall-" + Guid.NewGuid().ToString("N")));
    }

    static bool Shown(string title) {
        // xdotool prints one window id per match of the title pattern, so any non-blank output
        // means such a window is shown.
        using (Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) {
            string found = search.StandardOutput.ReadToEnd();
            search.WaitForExit();
            return found.Trim().Length > 0;
        }
    }

    // The closing message box waits for a click, so the test waits for what it expects and then
    // ends the process.
    void Remove(string copy, Func<bool> done) {
        // The install folder reaches the remover only through this environment variable, not
        // through its arguments.
        using (Process remover = Support.Start("mono", "\"" + copy + "\" --remove " + int.MaxValue, "MITT_MAIL_INSTALL_DIR", target)) {
            try {
                Assert.True(Support.Pump(done, 40));
            } finally {
                // The finally block kills the remover even when the wait failed, since its message
                // box would keep it alive.
                if (!remover.HasExited) remover.Kill();
                remover.WaitForExit(5000);
            }
        }
    }

    [Fact]
    public void RemoveDeletesTheInstallAndItsOwnProtocolKey() {
        File.WriteAllText(Path.Combine(target, ".mitt-mail-install"), "Mitt Mail 0.19.86");
        Handler(target);
        Remove(RemovalCopy(), () => !Directory.Exists(target) && Shown("^Mitt Mail$"));
        Assert.False(Exists(UninstallKey));
        Assert.False(Exists(ProtocolKey));
    }

    [Fact]
    public void RemoveKeepsAProtocolKeyOfAnotherProgram() {
        File.WriteAllText(Path.Combine(target, ".mitt-mail-install"), "Mitt Mail 0.19.86");
        Handler(Path.Combine(root, "Other"));
        Remove(RemovalCopy(), () => !Directory.Exists(target) && Shown("^Mitt Mail$"));
        Assert.False(Exists(UninstallKey));
        Assert.True(Exists(ProtocolKey));
    }

    [Fact]
    public void RemoveDeletesNothingWithoutTheMarkerOrFromAnotherFolder() {
        Handler(target);
        // The first pass runs without the marker, which is then written, so the Downloads copy
        // runs with the marker present and must still delete nothing.
        foreach (string copy in new[] { RemovalCopy(), Copy(Path.Combine(root, "Downloads")) }) {
            Remove(copy, () => Shown("^Fjarl.*gja Mitt Mail$"));
            Assert.True(File.Exists(Path.Combine(target, "mail.txt")));
            Assert.True(Exists(UninstallKey));
            Assert.True(Exists(ProtocolKey));
            File.WriteAllText(Path.Combine(target, ".mitt-mail-install"), "Mitt Mail 0.19.86");
        }
    }
}
