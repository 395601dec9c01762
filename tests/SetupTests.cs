/*
 * Drives the setup window end to end: each test builds a SetupForm from a folder and
 * Program.Install, shows it, finds controls by their text through a recursive search, then checks
 * headings, files and visibility. Install is clicked and the message loop is pumped until a
 * heading or status label changes. The install test moves the current directory and may create the
 * desktop folder, putting both back in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One class, so xunit runs these one at a time: Mono's Windows Forms wants one thread.
public class SetupTests {
    /// <summary>
    /// Searches depth first, checking each child and then its descendants before the next sibling,
    /// and returns null when nothing matches, so a renamed control shows up as a
    /// NullReferenceException at the caller.
    /// </summary>
    private static T Find<T>(Control parent,Func<T,bool> match) where T:Control {
        foreach (Control child in parent.Controls) {
            if (child is T found && match(found)) return found;
            T inner=Find(child,match);
            if (inner!=null) return inner;
        }
        return null;
    }

    // The form's await resumes through this thread's message loop, so the test pumps it.
    private static void PumpUntil(Func<bool> done) {
        Stopwatch clock=Stopwatch.StartNew();
        // After 30 seconds it stops waiting without failing, so the assertion that follows reports
        // the unchanged text.
        while (!done() && clock.Elapsed<TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact]
    public void WindowOpensAtThePerUserFolderAndCancelCloses() {
        using (SetupForm form=new SetupForm(Program.DefaultFolder,Program.Install)) {
            form.Show(); Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Equal("Vanta Setup",form.Text);
            string expected=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Vanta");
            // The predicate accepts any TextBox, so this reads the first one the search reaches,
            // taken here as the location box.
            Assert.Equal(expected,Find<TextBox>(form,t=>true).Text);
            Find<Button>(form,b=>b.Text=="&Cancel").PerformClick(); Application.DoEvents();
            Assert.False(form.Visible);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InstallWritesTheLauncherAndTheCheckedShortcuts(bool shortcuts) {
        // A fresh GUID folder keeps runs apart, and the space in "Install dir" puts a space in
        // every installed path.
        string work=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")), folder=Path.Combine(work,"Install dir"), previous=Environment.CurrentDirectory;
        string desktopFolder=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), desktopLink=Path.Combine(desktopFolder,"Vanta.lnk");
        // Checked before the folder is created, so cleanup removes the desktop folder only when
        // this test made it.
        bool madeDesktop=!Directory.Exists(desktopFolder);
        Directory.CreateDirectory(work); Directory.CreateDirectory(desktopFolder);
        // Mono's Start menu folder is empty, so that shortcut lands in the working folder.
        Environment.CurrentDirectory=work;
        try {
            using (SetupForm form=new SetupForm(folder,Program.Install)) {
                form.Show(); Application.DoEvents();
                Label heading=Find<Label>(form,l=>l.Text=="Install Vanta");
                Find<CheckBox>(form,c=>c.Text=="&Start menu shortcut").Checked=shortcuts;
                Find<CheckBox>(form,c=>c.Text=="&Desktop shortcut").Checked=shortcuts;
                Button install=Find<Button>(form,b=>b.Text=="&Install");
                install.PerformClick();
                // The heading changes on success or failure alike, and the next assertion tells
                // which happened.
                PumpUntil(()=>heading.Text!="Install Vanta");
                Assert.Equal("Vanta is installed",heading.Text);
                string launcher=Path.Combine(folder,"Vanta.exe");
                // The installed launcher must match the assembly's embedded "launcher" resource
                // byte for byte.
                using (Stream resource=typeof(Program).Assembly.GetManifestResourceStream("launcher")) {
                    MemoryStream bytes=new MemoryStream(); resource.CopyTo(bytes);
                    Assert.Equal(bytes.ToArray(),File.ReadAllBytes(launcher));
                }
                foreach (string link in new[]{Path.Combine(work,"Vanta.lnk"),desktopLink}) {
                    Assert.Equal(shortcuts,File.Exists(link));
                    // The shortcut is read as text and must hold a Target= line naming the
                    // launcher path, ending in a newline.
                    if (shortcuts) Assert.Contains("Target="+launcher+"\n",File.ReadAllText(link));
                }
                // After a successful install, the same button reads Finish, and clicking it closes
                // the form.
                Assert.Equal("&Finish",install.Text);
                install.PerformClick(); Application.DoEvents();
                Assert.False(form.Visible);
            }
        } finally {
            Environment.CurrentDirectory=previous;
            Directory.Delete(work,true);
            // File.Delete does not throw for a missing file, so this also holds when shortcuts
            // were unchecked.
            File.Delete(desktopLink);
            if (madeDesktop) Directory.Delete(desktopFolder);
        }
    }

    [Fact]
    public void EmptyLocationShowsTheErrorAndLetsTheUserTryAgain() {
        // An empty location makes Install fail, and the location box and Browse must stay enabled
        // for another try.
        using (SetupForm form=new SetupForm("",Program.Install)) {
            form.Show(); Application.DoEvents();
            Label status=Find<Label>(form,l=>l.AccessibleName=="Installation status");
            Find<Button>(form,b=>b.Text=="&Install").PerformClick();
            PumpUntil(()=>status.Text.StartsWith("Installation could not finish."));
            Assert.StartsWith("Installation could not finish.",status.Text);
            Assert.True(Find<TextBox>(form,t=>true).Enabled);
            Assert.True(Find<Button>(form,b=>b.Text=="&Browse...").Enabled);
        }
    }
}
