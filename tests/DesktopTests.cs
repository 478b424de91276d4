using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// The desktop window and its notifications as Launcher.Main wires them, on the stand-in service.
/// </summary>
public sealed class DesktopTests : IDisposable {
    readonly Service service = new Service();
    readonly List<string> opened = new List<string>();
    readonly List<string> logged = new List<string>();
    readonly DesktopWindow desktop;
    readonly Form main;
    int closed;

    public DesktopTests() {
        // The context is installed before the window is built, so work the window posts back comes
        // to this thread's message queue rather than the thread pool.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The log callback may run on another thread, so reads of logged that race with it take
        // the same lock.
        desktop = new DesktopWindow(service.Url, service.Data, () => closed++, text => { lock (logged) logged.Add(text); }, opened.Add);
        main = Support.Field<Form>(desktop, "main");
        desktop.Open();
        // The constructor fails at once if the mail page never loads, rather than leaving each
        // test to time out.
        Assert.True(Support.Pump(() => Title(main) == "Innhólf · Mitt Mail"), "the mail page did not load");
    }

    public void Dispose() {
        desktop.Dispose();
        service.Dispose();
    }

    static WebView2 View(Form form) {
        return form.Controls.OfType<WebView2>().Single();
    }

    static string Title(Form form) {
        WebView2 view = form.Controls.OfType<WebView2>().SingleOrDefault();
        return view == null || view.CoreWebView2 == null ? null : view.CoreWebView2.DocumentTitle;
    }

    static void Click(Form form, string text) {
        // Controls[0] is the panel the stub adds first. Single fails if the link text is missing
        // or repeated.
        LinkLabel link = View(form).Controls[0].Controls.OfType<LinkLabel>().Single(label => label.Text == text);
        // OnLinkClicked is protected, so reflection raises LinkClicked without a mouse. Links[0]
        // is the link that a LinkLabel makes over its whole text by default.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    List<Form> Children() {
        return Support.Field<List<Form>>(desktop, "children");
    }

    [Fact]
    public void MessageLinkOpensAChildWindowWithTheMessage() {
        // The main view ends on the root of the service origin, with none of the path or query of
        // service.Url.
        Assert.Equal(new Uri(service.Url).GetLeftPart(UriPartial.Authority) + "/", View(main).Source.ToString());
        Click(main, "Velkomin í Mitt Mail");
        Assert.True(Support.Pump(() => Children().Count == 1 && Title(Children()[0]) == "Velkomin í Mitt Mail"));
        Assert.Equal("Velkomin í Mitt Mail", Children()[0].Text);
        Assert.True(Children()[0].Visible);
    }

    [Fact]
    public void OutsideLinksGoToTheExternalOpenerAndAreNotLoaded() {
        Uri page = View(main).Source;
        Click(main, "example.is");
        Click(main, "Skrifa til anna@example.is");
        Assert.Equal(new[] { "https://example.is/", "mailto:anna@example.is" }, opened);
        // A predicate that never holds lets pending messages run for the bounded time, so a late
        // navigation would show up below.
        Support.Pump(() => false, 1);
        Assert.Equal(page, View(main).Source);
    }

    [Fact]
    public void OtherSameOriginPopupsAreDropped() {
        Click(main, "Stillingar");
        Support.Pump(() => false, 1);
        Assert.Empty(Children());
        Assert.Empty(opened);
    }

    [Fact]
    public void UserCloseOnlyHidesTheMainWindow() {
        main.Close();
        Assert.False(main.Visible);
        Assert.False(main.IsDisposed);
        // Hiding is not closing, so the close callback must not have run.
        Assert.Equal(0, closed);
        desktop.Open();
        Assert.True(main.Visible);
    }

    MailNotifications Notifications(NotifyIcon tray, Action refresh) {
        return new MailNotifications(service.Url, service.Data, Support.Bin, tray, () => desktop.Open(), () => desktop.Hide(), text => { lock (logged) logged.Add(text); }, refresh);
    }

    static string Arrive(string folder, string name, string text) {
        string file = Path.Combine(folder, name);
        // The file is written under a .tmp name and then moved, so a watcher never sees it half
        // written under its final name.
        File.WriteAllText(file + ".tmp", text);
        File.Move(file + ".tmp", file);
        return file;
    }

    [Fact]
    public void NotificationShowsAndRefreshesThenWindowRequestsRun() {
        string folder = Path.Combine(service.Data, "desktop-notifications");
        Directory.CreateDirectory(folder);
        string waiting = Arrive(folder, "1-first.json", "{\"title\":\"Nýr póstur\",\"text\":\"Anna: Halló\"}");
        int refreshed = 0;
        using (NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Mitt Mail", Visible = true })
        using (Notifications(tray, () => { refreshed++; desktop.RefreshMail(); })) {
            // A handled notification file is removed, and the title and text request causes
            // exactly one refresh.
            Assert.True(Support.Pump(() => refreshed == 1 && !File.Exists(waiting)));
            Arrive(folder, "2-hide.json", "{\"window\":\"hide\"}");
            Assert.True(Support.Pump(() => !main.Visible));
            Arrive(folder, "3-open.json", "{\"window\":\"open\"}");
            Assert.True(Support.Pump(() => main.Visible));
            // Every request file is consumed, including the window requests.
            Assert.Empty(Directory.GetFiles(folder));
        }
    }

    [Fact]
    public void BrokenNotificationIsLoggedAndRemoved() {
        string folder = Path.Combine(service.Data, "desktop-notifications");
        int refreshed = 0;
        using (NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Visible = true })
        using (Notifications(tray, () => refreshed++)) {
            // The folder is not created here, so Arrive throws unless it already exists once the
            // notifications object is built.
            string broken = Arrive(folder, "1-broken.json", "{\"title\":");
            // This is valid JSON, but an array and not an object, so it must be ignored too.
            string wrong = Arrive(folder, "2-list.json", "[\"window\",\"open\"]");
            Assert.True(Support.Pump(() => !File.Exists(broken) && !File.Exists(wrong)));
            // The wait is for the later file's message. By then the first one must already be
            // logged.
            Assert.True(Support.Pump(() => { lock (logged) return logged.Contains("Notification ignored: 2-list.json"); }));
            Assert.Contains("Notification ignored: 1-broken.json", logged);
            // Neither bad file may trigger a refresh.
            Assert.Equal(0, refreshed);
        }
    }
}
