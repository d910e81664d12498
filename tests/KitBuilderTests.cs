/*
 * End-to-end tests of kit building through the form, plus unit tests of single KitBuilder steps. A
 * shared local HTTP server serves the files that catalogue links point to, and each test writes
 * into its own temporary folder, deleted afterwards, where the kit appears as a subfolder with a
 * zip beside it. Tests that go through the form either wait for the background build by pumping
 * the message loop or choose nothing to download, in which case the build is expected to finish
 * before buildKit returns. The generated scripts are checked by their text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace BelroTix.Tests
{
    /// Serves stubs/downloads on 127.0.0.1:8765, as stubs/run does, for the tests that download.
    public class DownloadServer : IDisposable
    {
        Process server;

        public DownloadServer()
        {
            // The desktop folder may be missing on a test machine, and a build copies pinstall.vbs
            // there.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            // The server root is stubs/downloads, four folders above the folder the test binaries
            // run from.
            var downloads = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/downloads"));
            server = Process.Start(new ProcessStartInfo("sh", "-c \"exec python3 -m http.server 8765 --bind 127.0.0.1 >/dev/null 2>&1\"") { WorkingDirectory = downloads, UseShellExecute = false });
            // Polls every 100 ms until the port accepts a connection; after 100 failed tries the
            // exception filter is false, so the SocketException escapes and the fixture fails
            // after about ten seconds.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8765)) break;
                }
                catch (SocketException) when (tries < 100)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // exec makes the shell become Python itself, so killing this process stops the server
            // and not just a wrapper shell.
            server.Kill();
            server.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh folder, while the server
    /// fixture is shared by the whole class.
    /// </summary>
    public class KitBuilderTests : IClassFixture<DownloadServer>, IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "kit-" + Guid.NewGuid());
        /// <summary>
        /// The builder puts the kit in this subfolder and its archive beside it, under the same
        /// name plus .zip.
        /// </summary>
        string kit => Path.Combine(folder, "EZ-Configurator-Kit");

        public KitBuilderTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string read(string path)
        {
            return File.ReadAllText(Path.Combine(kit, path));
        }

        // Under Mono the found files come back with '/' after the folder; Windows gives '\'.
        string readScript(string path)
        {
            return read(path).Replace("\\/", "\\").Replace('/', '\\');
        }

        /// <summary>
        /// Waits for the success text while pumping the message loop, because the worker's progress
        /// and completion handlers run on this thread; fails after 60 seconds.
        /// </summary>
        static void build(MainForm form, string folder)
        {
            form.buildKit(folder);
            var watch = Stopwatch.StartNew();
            while (form.completedLabel.Text != "Kit Successfully Built")
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "the kit was not built in time");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Ticks the Select All box, which fillChecks always puts first, so every offered item is
        /// chosen.
        /// </summary>
        static void check(TableLayoutPanel table)
        {
            ((CheckBox)table.Controls[0]).Checked = true;
        }

        [Fact]
        public void KitWithDownloads()
        {
            using (var form = new MainForm())
            {
                form.Show();
                // The second language of the first OS, German, so the German language pack is
                // downloaded.
                form.languageBox.SelectedIndex = 1;
                check(form.driversTbl);
                check(form.BIOSTbl);
                check(form.UWPTbl);
                build(form, folder);
                Assert.True(form.exitLabel.Visible);
            }

            // Each chosen driver becomes a waited Start-Process line for its setup program inside
            // the unpacked folder, and no downloaded zip is left after unpacking.
            var drivers = readScript("Drivers/pinstall.ps1");
            foreach (var setup in new[] { "chipset\\ChipsetSetup.exe", "audio\\Audio\\AudioSetup.exe", "ospack-de\\PackSetupDE.exe" })
            {
                Assert.Contains("Start-Process -Wait \"$PSScriptRoot\\" + setup + "\" -PassThru", drivers);
            }
            Assert.DoesNotContain("chkdev", drivers);
            Assert.Empty(Directory.GetFiles(kit, "*.zip", SearchOption.AllDirectories));

            // One Add-AppxPackage line per app; only the camera app ships dependency packages, and
            // only its x64 and x86 ones are passed.
            var uwp = read("UWP/UWP_ps1.ps1").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, uwp.Length);
            Assert.All(uwp, line => Assert.StartsWith("Add-AppxPackage -Path \"$PSScriptRoot\\", line));
            var camera = uwp.Single(line => line.Contains("CameraApp.msix"));
            Assert.Contains("-DependencyPath", camera);
            Assert.Contains("VCLibs_x64.appx", camera);
            Assert.Contains("VCLibs_x86.appx", camera);
            Assert.DoesNotContain("VCLibs_arm.appx", camera);
            Assert.Contains("UWP_ps1.ps1", read("UWP/pinstall.ps1"));

            // The updater script is an embedded resource copied into the kit unchanged, and the
            // BIOS pinstall calls it with each update file.
            using (var script = typeof(KitBuilder).Assembly.GetManifestResourceStream("BelroTix.BIOSEC_Updater.ps1"))
            {
                Assert.Equal(new StreamReader(script).ReadToEnd(), read("BIOS/BIOSEC_Updater.ps1"));
            }
            var bios = read("BIOS/pinstall.ps1");
            foreach (var updater in new[] { "BIOSEC_Updater.ps1", "bios-v1.10.exe", "ec_v2.00_.exe", "eckey-v1.exe" })
            {
                Assert.Contains("$PSScriptRoot\\" + updater, bios);
            }
            Assert.True(File.Exists(Path.Combine(kit, "BIOS", "ec_v2.00_.exe")));

            Assert.True(File.Exists(Path.Combine(kit, "Buttons", "install.ps1")));
            // The top-level pinstall.ps1 calls each part's own pinstall, and pinstall.vbs is also
            // copied to the desktop.
            var master = read("pinstall.ps1");
            foreach (var part in new[] { "Drivers", "UWP", "Buttons", "BIOS" })
            {
                Assert.Contains("$PSScriptRoot\\" + part + "\\pinstall.ps1", master);
            }
            Assert.Equal(read("pinstall.vbs"), File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "pinstall.vbs")));
            using (var zip = ZipFile.OpenRead(kit + ".zip"))
            {
                // Separators are normalised so the check holds whichever separator the entries
                // were written with.
                var entries = zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).ToList();
                foreach (var file in new[] { "pinstall.ps1", "pinstall.vbs", "Drivers/pinstall.ps1", "UWP/UWP_ps1.ps1", "BIOS/pinstall.ps1", "Buttons/install.ps1", "UWP/camera-app/CameraApp.msix" })
                {
                    Assert.Contains(file, entries);
                }
            }
        }

        [Fact]
        public void ButtonFunctionsAndAKitWithNothingToDownload()
        {
            using (var form = new MainForm())
            {
                // Three model and mark pairs; pathKey is the suffix expected on the registry key
                // for the first button's application path.
                foreach (var (model, mark, pathKey) in new[] { (0, 0, ""), (0, 2, "\\001"), (3, 0, "") })
                {
                    form.modelBox.SelectedIndex = model;
                    form.markBox.SelectedIndex = mark;
                    var buttons = ((Mark)form.markBox.SelectedItem).buttons;
                    // Function 2 of the first button has a user-set application; its path is set
                    // directly because the file dialog cannot be used here, and the second button
                    // takes function 1.
                    buttons[0].dropDown.SelectedIndex = 2;
                    ((Function)buttons[0].dropDown.SelectedItem).application.path = "C:\\Apps\\tool.exe";
                    buttons[1].dropDown.SelectedIndex = 1;
                    // Nothing is ticked and the form is never shown, so the build is expected to
                    // be complete when buildKit returns, without pumping messages.
                    form.buildKit(folder);
                    Assert.Equal("Kit Successfully Built", form.completedLabel.Text);

                    var install = read("Buttons/install.ps1");
                    string reg0 = buttons[0].functions[0].registrylocation, reg1 = buttons[1].functions[0].registrylocation;
                    Assert.Contains("Test-Path", install);
                    // Every button key and the path key must appear in the install script,
                    // compared ignoring case.
                    Assert.All(new[] { reg0, reg1, reg0 + pathKey }, key => Assert.Contains("\"" + key.ToLower() + "\"", install.ToLower()));
                    // The function value goes to the button key as a DWORD, and the application
                    // path, wrapped in backtick-escaped quotes, goes as an ExpandString under the
                    // key plus pathKey.
                    Assert.Contains("New-ItemProperty -Path \"" + reg0 + "\" -Name \"Function\" -Value 5 -PropertyType DWORD -Force | Out-Null\r\n"
                        + "New-ItemProperty -Path \"" + reg0 + pathKey + "\" -Name \"Application\" ` -Value \"`\"C:\\Apps\\tool.exe`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n"
                        + "New-ItemProperty -Path \"" + reg1 + "\" -Name \"Function\" -Value 3 -PropertyType DWORD -Force | Out-Null\r\n", install);
                }
            }
            // These files come from the last build in the loop; with nothing downloaded the master
            // script leaves out Drivers.
            Assert.Contains("$PSScriptRoot\\install.ps1", read("Buttons/pinstall.ps1"));
            Assert.Contains("$PSScriptRoot\\Buttons\\pinstall.ps1", read("pinstall.ps1"));
            Assert.DoesNotContain("Drivers", read("pinstall.ps1"));
            Assert.True(File.Exists(Path.Combine(kit, "pinstall.vbs")));
            using (var zip = ZipFile.OpenRead(kit + ".zip"))
            {
                Assert.Contains("Buttons/install.ps1", zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')));
            }
        }

        [Fact]
        public void AFailedDownloadOrUnpackIsShownAndNoKitIsZipped()
        {
            // Two failures: a link the server has no file for, and a driver link to a local file
            // that is not a valid zip, reached through a file URI.
            var corrupt = Path.Combine(folder, "corrupt.zip");
            File.WriteAllText(corrupt, "not a whole zip");
            foreach (var tag in new object[] { new BIOS { link = "http://127.0.0.1:8765/missing.exe" }, new Driver { link = new Uri(corrupt).AbsoluteUri } })
            {
                using (var form = new MainForm())
                using (var timer = new Timer { Interval = 50, Enabled = true })
                {
                    var errors = 0;
                    // The timer closes every form other than the main one and counts it, which is
                    // how the error dialog is seen and dismissed; a Windows Forms timer also ticks
                    // inside a modal dialog's message loop.
                    timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().Where(dialog => dialog != form).ToList().ForEach(dialog => { errors++; dialog.Close(); });
                    form.Show();
                    (tag is Driver ? form.driversTbl : form.BIOSTbl).Controls.Add(new CheckBox { Checked = true, Tag = tag });
                    form.buildKit(folder);
                    for (var watch = Stopwatch.StartNew(); errors == 0 && watch.Elapsed < TimeSpan.FromSeconds(20); System.Threading.Thread.Sleep(10))
                    {
                        Application.DoEvents();
                    }
                    // Exactly one error dialog, no success text and no zip.
                    Assert.Equal(1, errors);
                    Assert.Equal("", form.completedLabel.Text);
                    Assert.False(File.Exists(kit + ".zip"));
                }
            }
        }

        [Fact]
        public void DriverPathsAreQuotedAndUWPFoldersWithoutAPackageAreSkipped()
        {
            // A builder with throwaway controls lets single steps run without the form or the
            // worker.
            var builder = new KitBuilder(new ProgressBar(), new Label(), new Label(), new WebClient(), false, new Label());
            builder.startDownloads(folder);
            // The files are created by hand: a driver setup in a folder with a space in its name,
            // and a UWP folder whose docs subfolder holds no package.
            foreach (var file in new[] { "Drivers/audio/Audio Driver/AudioSetup.exe", "UWP/tool/Tool.appx", "UWP/tool/docs/readme.txt", "UWP/tool/docs/Tool_License1.xml" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(kit, file)));
                File.WriteAllText(Path.Combine(kit, file), "");
            }
            builder.buildDriversInstall();
            builder.buildUWPPinstall();
            // The path is quoted so the space survives, and docs gets no Add-AppxPackage line
            // because it holds no package.
            Assert.Equal("Start-Process -Wait \"$PSScriptRoot\\audio\\Audio Driver\\AudioSetup.exe\" -PassThru | Out-Null\n", readScript("Drivers/pinstall.ps1"));
            Assert.Equal("Add-AppxPackage -Path \"$PSScriptRoot\\tool\\Tool.appx\"\n", readScript("UWP/UWP_ps1.ps1"));
        }

        /// <summary>
        /// Mirrors the form's tables: a first Select All box, here ticked, followed by the given
        /// boxes.
        /// </summary>
        static TableLayoutPanel table(params CheckBox[] checks)
        {
            var result = new TableLayoutPanel();
            result.Controls.Add(new CheckBox { Text = "Select All", Checked = true });
            result.Controls.AddRange(checks);
            return result;
        }

        [Fact]
        public void CollectLinksSkipsUncheckedAndSizesTheProgress()
        {
            var builder = new KitBuilder(new ProgressBar(), new Label(), new Label(), new WebClient(), false, new Label());
            var language = new OSLanguage { link = "http://127.0.0.1:8765/ospack-en.zip" };
            // The ticked Select All boxes carry no Tag and add nothing to the sum, and the
            // unticked UWP app is left out.
            builder.collectLinks(
                table(new CheckBox { Checked = true, Tag = new UWPApp { link = "http://h/a.zip" } }, new CheckBox { Tag = new UWPApp { link = "http://h/b.zip" } }),
                table(new CheckBox { Checked = true, Tag = new Driver { link = "OS" } }, new CheckBox { Checked = true, Tag = new Driver { link = "http://h/d.exe" } }),
                table(new CheckBox { Checked = true, Tag = new BIOS { link = "http://h/b.exe" } }, new CheckBox { Checked = true, Tag = new EC { link = "http://h/e.exe" } }),
                language);
            // UWP zip 100 + 100, BIOS and EC 100 each, the OS driver 3600 + 100 for its language's zip, the other driver 3600.
            Assert.Equal(7700, builder.progressBar.Maximum);
        }

        [Fact]
        public void ZipPackageReplacesAnOlderZip()
        {
            var builder = new KitBuilder(new ProgressBar(), new Label(), new Label(), new WebClient(), false, new Label());
            // startDownloads creates the kit folder, so a file can be written straight into it; an
            // older zip with other contents then stands at the archive path.
            builder.startDownloads(folder);
            File.WriteAllText(Path.Combine(kit, "new.txt"), "new");
            using (var old = ZipFile.Open(kit + ".zip", ZipArchiveMode.Create))
            {
                old.CreateEntry("old.txt");
            }
            builder.zipPackage();
            using (var zip = ZipFile.OpenRead(kit + ".zip"))
            {
                // Only the new entry remains, so zipPackage writes a fresh archive instead of
                // adding to the old one.
                Assert.Equal(new[] { "new.txt" }, zip.Entries.Select(entry => entry.FullName));
            }
        }
    }
}
