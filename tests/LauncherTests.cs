using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class LauncherTests {
    static object Launch(string name, params object[] args) {
        return Support.Call(typeof(Launcher), name, args);
    }

    [Fact]
    public void HealthyAndExistingAcceptOnlyTheServiceOfTheSession() {
        using (Service service = new Service()) {
            Assert.True((bool)Launch("Healthy", service.Url));
            Assert.Equal(service.Url, Launch("Existing", service.Data));
            Uri url = new Uri(service.Url);
            // The same address with another token must be refused.
            Assert.False((bool)Launch("Healthy", url.GetLeftPart(UriPartial.Path) + "?token=another"));
            // The same port and path on another host must be refused. A .invalid name never
            // resolves.
            Assert.False((bool)Launch("Healthy", "http://mail.example.invalid:" + url.Port + url.PathAndQuery));
        }
    }

    [Fact]
    public void StopServiceEndsTheService() {
        using (Service service = new Service()) {
            Launch("StopService", service.Url);
            Assert.True(service.Process.WaitForExit(10000));
            Assert.False(File.Exists(Path.Combine(service.Data, "service-session.json")));
            // With the session file gone, Existing has nothing to return.
            Assert.Null(Launch("Existing", service.Data));
        }
    }

    [Fact]
    public void FailureAdvisesClosingTheOlderCopyWhenTheFolderIsTaken() {
        using (Service service = new Service())
        using (Process second = Service.Run(service.Data, "")) {
            // Log is private, so it is bound by reflection. The output of the second process then
            // goes where Failure reads it.
            Action<string> log = (Action<string>)Delegate.CreateDelegate(typeof(Action<string>), typeof(Launcher).GetMethod("Log", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));
            second.OutputDataReceived += (sender, e) => log(e.Data);
            second.ErrorDataReceived += (sender, e) => log(e.Data);
            second.BeginOutputReadLine();
            second.BeginErrorReadLine();
            Assert.True(second.WaitForExit(20000));
            Assert.StartsWith("Vistaða vinnusvæðið er opið í eldri útgáfu Mitt Mail.", (string)Launch("Failure", second));
            // A failed second start must not end the first service.
            Assert.False(service.Process.HasExited);
        }
    }

    [Fact]
    public void SecondCopyQueuesItsLinksAndReturns() {
        string data = Support.NewFolder();
        string hash;
        // The mutex name has to match the one Launcher derives. That name is SHA-256 of the
        // lower-cased path as uppercase hex with the dashes removed: "AB-CD-…" becomes "ABCD…", 64
        // characters.
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(data.ToLowerInvariant()))).Replace("-", "");
        string before = Environment.GetEnvironmentVariable("MITT_MAIL_DATA_DIR");
        Environment.SetEnvironmentVariable("MITT_MAIL_DATA_DIR", data);
        try {
            // Owning the mutex from the start makes Main take the second-copy path.
            using (Mutex first = new Mutex(true, "Local\\MittMail-" + hash)) {
                // A copy that missed the mutex would run the whole app; the wait is bounded and the
                // app ended, so that fault fails the test instead of hanging it.
                Thread second = new Thread(() => Launch("Main", (object)new[] { "mailto:anna@example.is", "mittmail:account?email=anna%40example.is&name=Anna+J%C3%B3nsd%C3%B3ttir" }));
                second.Start();
                bool returned = second.Join(30000);
                if (!returned) {
                    // If Main ran the whole app, ending its message loop lets the thread finish.
                    System.Windows.Forms.Application.Exit();
                    second.Join(30000);
                }
                Assert.True(returned, "the second copy did not return");
                // A mutex must be released by the thread that owns it, so this is done here before
                // Dispose.
                first.ReleaseMutex();
            }
        } finally {
            // The variable is process-wide, so it is restored even when the test fails.
            Environment.SetEnvironmentVariable("MITT_MAIL_DATA_DIR", before);
        }
        // The second copy writes no startup log.
        Assert.False(File.Exists(Path.Combine(data, "desktop-startup.log")));
        string mail = Assert.Single(Directory.GetFiles(Path.Combine(data, "compose-requests")));
        Assert.Equal("{\"url\":\"mailto:anna@example.is\"}", File.ReadAllText(mail));
        string setup = Assert.Single(Directory.GetFiles(Path.Combine(data, "account-setup-requests")));
        Assert.EndsWith(".json", setup);
        var settings = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(setup));
        Assert.Equal("anna@example.is", settings["email"]);
        // The percent escapes and "+" are decoded: "Anna+J%C3%B3nsd%C3%B3ttir" becomes "Anna
        // Jónsdóttir".
        Assert.Equal("Anna Jónsdóttir", settings["name"]);
    }

    [Fact]
    public void EnqueueRefusesLinksThatAreNotNameValuePairs() {
        string data = Support.NewFolder();
        // Each link breaks the name=value form in one way: no query, an empty query, a name
        // without a value, an empty name, an empty pair, a repeated name, a short or non-hex
        // escape, a byte that is not UTF-8 on its own, or a control character.
        string[] links = {
            "mittmail:account", "mittmail:account?", "mittmail:account?email", "mittmail:account?=x", "mittmail:account?a=1&&b=2",
            "mittmail:account?a=1&a=2", "mittmail:account?a=%4", "mittmail:account?a=%zz", "mittmail:account?a=%FF",
            "mittmail:account?a=b%0Ac", "mittmail:account?a=%00", "mittmail:account?a=b\nc",
        };
        foreach (string link in links) Assert.ThrowsAny<Exception>(() => AccountSetupLink.Enqueue(data, link));
        // Refusal comes before anything is written, so the folder is never created.
        Assert.False(Directory.Exists(Path.Combine(data, "account-setup-requests")));
    }
}
