using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class InstallerTests {
    /// <summary>
    /// Passing true makes a missing Setup assembly fail when the class is first used, not as a null
    /// later.
    /// </summary>
    static readonly Type Setup = Type.GetType("Setup, Setup", true);
    // Setup reads its install folder once, so every test here shares it.
    static readonly string Target = InstallFolder();

    static string InstallFolder() {
        string target = Path.Combine(Support.NewFolder(), "Mitt Mail");
        // The variable is set in a static initializer so that it is in place before any test calls
        // into Setup.
        Environment.SetEnvironmentVariable("MITT_MAIL_INSTALL_DIR", target);
        return target;
    }

    static void Fill(string folder, params string[] files) {
        // Target is shared, so each test clears the folder and lays out its exact files.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // The arguments alternate between a relative path and its content. An odd count throws.
        for (int i = 0; i < files.Length; i += 2) {
            string path = Path.Combine(folder, files[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, files[i + 1]);
        }
    }

    [Fact]
    public void InspectSummarizesThePayloadAndPreviewDrawsTheWindow() {
        string summary = Path.Combine(Support.NewFolder(), "out.txt"), preview = Path.ChangeExtension(summary, ".png");
        // The cast to object passes the string array as one argument instead of spreading it over
        // params.
        Support.Call(Setup, "Main", (object)new[] { "--inspect", summary });
        using (ZipArchive payload = new ZipArchive(Setup.Assembly.GetManifestResourceStream("payload.zip"))) {
            Assert.Contains(payload.Entries, entry => entry.FullName == "MittMail.exe");
            Assert.Contains(payload.Entries, entry => entry.FullName == "Uninstall.exe");
            // The entry count is read from the embedded payload, so the expected summary follows
            // whatever the payload holds.
            Assert.Equal("Mitt Mail 0.19.86\nPayload entries: " + payload.Entries.Count + "\nInstall path: " + Target + "\nAll-users Program Files installation; per-user mail data retained.\n", File.ReadAllText(summary));
        }
        Support.Call(Setup, "Main", (object)new[] { "--preview", preview });
        using (var image = new System.Drawing.Bitmap(preview)) Assert.True(image.Width >= 600 && image.Height >= 360);
    }

    [Fact]
    public void CommitReplacesChangedFilesAndKeepsTheRest() {
        string root = Support.NewFolder(), stage = Path.Combine(root, "stage"), backup = Path.Combine(root, "backup");
        Fill(Target, "same.txt", "same", "old.txt", "old", "mine.txt", "mine");
        Fill(stage, "same.txt", "same", "old.txt", "new", "sub/added.txt", "added");
        Support.Call(Setup, "CommitFiles", stage, backup);
        Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "old.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(Target, "sub", "added.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Target, "mine.txt")));
        // An identical file is left in stage rather than moved.
        Assert.True(File.Exists(Path.Combine(stage, "same.txt")));
        // Only a replaced file goes to backup. New files and files that are absent from stage
        // leave no backup.
        Assert.Equal(new[] { Path.Combine(backup, "old.txt") }, Directory.GetFiles(backup, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void CommitPutsBackWhatItTouchedWhenAFileFails() {
        string root = Support.NewFolder(), stage = Path.Combine(root, "stage"), backup = Path.Combine(root, "backup");
        // "blocked" is a file in Target, so the folder that blocked/late.txt needs can't be made.
        Fill(Target, "old.txt", "old", "blocked", "file");
        Fill(stage, "old.txt", "new", "fresh.txt", "fresh", "blocked/late.txt", "late");
        Assert.ThrowsAny<IOException>(() => Support.Call(Setup, "CommitFiles", stage, backup));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "old.txt")));
        Assert.False(File.Exists(Path.Combine(Target, "fresh.txt")));
        // After the failure, fresh.txt is gone again and old.txt is restored. Nothing else is left
        // in Target.
        Assert.Equal(new[] { "blocked", "old.txt" }, Directory.GetFileSystemEntries(Target).Select(Path.GetFileName).OrderBy(name => name).ToArray());
    }

    [Fact]
    public void CheckTreeRefusesALinkedFolder() {
        Fill(Target, "data/mail.txt", "mail");
        // The plain tree must pass before the link is added.
        Support.Call(Setup, "CheckTree", Target);
        // This needs the ln tool and waits at most 10 s for it.
        using (Process link = Process.Start("ln", "-s \"" + Support.NewFolder() + "\" \"" + Path.Combine(Target, "data", "elsewhere") + "\"")) link.WaitForExit(10000);
        Exception error = Assert.ThrowsAny<Exception>(() => Support.Call(Setup, "CheckTree", Target));
        Assert.StartsWith("Uppsetningin inniheldur tengda möppu.", error.Message);
    }
}
