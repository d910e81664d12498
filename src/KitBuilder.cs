/*
 * Builds a configuration kit folder from choices made in a Windows Forms UI. It gathers the
 * checked UWP app, BIOS/EC and driver entries into a download queue, fetches them one at a time
 * through a shared WebClient, and unpacks downloaded archives on a BackgroundWorker. It then
 * writes a PowerShell install script for each category, a master script and a VBScript launcher,
 * and zips the whole folder. Control runs through collectLinks, then startDownloads; each
 * DownloadFileCompleted event reaches client_Completed, which starts the next queued file or, once
 * the queue is empty, the worker, whose completion handler writes the scripts and the archive. All
 * paths join chosenFolder and parentFolder, and one ProgressBar, sized up front in collectLinks,
 * tracks the whole build.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;



namespace BelroTix
{

    /// <summary>
    /// Holds the state of one kit build. downloadLinks is consumed as downloads finish, and
    /// completedProgress is only ever added to, so a single instance is driven through the sequence
    /// once.
    /// </summary>
    public class KitBuilder
    {
        /// <summary>
        /// Shared by the download phase and the unpack phase. It counts in units of 100 per
        /// non-driver file, 3600 per driver file and 100 per archive to unpack; collectLinks sets
        /// its Maximum from those units.
        /// </summary>
        public ProgressBar progressBar { get; set; }
        /// <summary>
        /// Shows the current phase text and is hidden once the kit is built.
        /// </summary>
        public Label progressLabel { get; set; }
        /// <summary>
        /// Receives the success text only after the final archive has been created.
        /// </summary>
        public Label completedLabel { get; set; }
        /// <summary>
        /// Made visible only after a successful zipPackage or at the end of the no-download path in
        /// buildAppButtonBatch.
        /// </summary>
        public Label exitLabel { get; set; }
        /// <summary>
        /// The single WebClient used for every download. The constructor hooks its completion event
        /// once, while downloadFile swaps its progress handler per file through clientEvents.
        /// </summary>
        public WebClient client { get; set; }
        public bool GLONASS { get; set; }
        /// <summary>
        /// The kit folder name with a backslash on both ends, so chosenFolder + parentFolder +
        /// subfolder forms a full path with no extra separators. zipPackage relies on the trailing
        /// backslash to cut the name back out.
        /// </summary>
        private string parentFolder;
        /// <summary>
        /// The root folder picked by the caller. Only startDownloads assigns it, so every method
        /// that builds a path depends on that call having been made first.
        /// </summary>
        private string chosenFolder;
        /// <summary>
        /// Queue of pending downloads in UWP, BIOS, Drivers order. The head entry is the file being
        /// fetched, and client_Completed removes it when that file finishes successfully.
        /// </summary>
        private List<DownloadLink> downloadLinks;
        /// <summary>
        /// Running total of the progress slots of finished files: 100 for each UWP or BIOS file and
        /// 3600 for each driver file, as credited by the progress handlers.
        /// </summary>
        public int completedProgress;
        /// <summary>
        /// The last percentage the client reported. A later value lower than this one is taken to
        /// mean a new file has started, because each file's percentage restarts from zero.
        /// </summary>
        public int previousProgress;
        /// <summary>
        /// The bar value at the moment the last download finished; unpack progress is added on top
        /// of it.
        /// </summary>
        public int completedFirstRound;

        /// <summary>
        /// Must be assigned before the last download completes, since client_Completed starts it.
        /// Its DoWork, ProgressChanged and RunWorkerCompleted events must be wired to the worker_
        /// methods, and progress reporting must be enabled for unzip's ReportProgress calls.
        /// </summary>
        public BackgroundWorker worker { get; set; }
        /// <summary>
        /// Progress handlers currently attached to client. downloadFile detaches all of them before
        /// attaching one for the next file, so exactly one handler counts each progress event.
        /// </summary>
        public List<DownloadProgressChangedEventHandler> clientEvents { get; set; }
        /// <summary>
        /// True once driver progress events have started arriving. When a new file's percentage
        /// drops, the driver handler reads it to decide whether the file that just ended filled a
        /// 3600 or a 100 slot.
        /// </summary>
        public bool driverPrevious { get; set; }

        /// <summary>
        /// Archives found by findZipFiles, UWP ones first. Its length also scales the unpack
        /// progress in worker_ProgressChanged.
        /// </summary>
        public string[] zipFiles { get; set; }

        /// <summary>
        /// Keeps the UI controls and the WebClient and hooks client_Completed to the client once
        /// for the whole build. chosenFolder stays unset until startDownloads is called.
        /// </summary>
        public KitBuilder(ProgressBar progressBar, Label progressLabel, Label completedLabel, WebClient client, bool GLONASS, Label exitLabel)
        {
            this.client = client;
            this.progressBar = progressBar;
            this.progressLabel = progressLabel;
            this.completedLabel = completedLabel;
            this.GLONASS = GLONASS;
            clientEvents = new List<DownloadProgressChangedEventHandler>();
            driverPrevious = true;
            parentFolder = "\\EZ-Configurator-Kit\\";
            downloadLinks = new List<DownloadLink>();
            // Hooked here rather than in downloadFile so the handler is attached only once. Every
            // download, whether it fails or succeeds, ends in client_Completed.
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_Completed);
            this.exitLabel = exitLabel;
        }

        /// <summary>
        /// Appends one DownloadLink for each checked box in the UWP, BIOS and driver tables, in
        /// that order, then sizes progressBar.Maximum for the whole build. The list is not cleared
        /// first, so a second call adds to what earlier calls queued. Every checked box other than
        /// Select All must carry the matching object in its Tag, because the Tag is cast directly.
        /// </summary>
        public void collectLinks(TableLayoutPanel UWPTbl, TableLayoutPanel driversTbl, TableLayoutPanel BIOSTbl, OSLanguage selectedLanguage)
        {
            foreach (Control control in UWPTbl.Controls)
            {
                // Compares the runtime type name, so only controls whose exact type is CheckBox
                // are read; labels and other controls in the table are passed over.
                if (control.GetType().Name != "CheckBox")
                    continue;
                CheckBox checkbox = (CheckBox)control;
                // Unchecked boxes and the Select All box are skipped, so the Select All box never
                // becomes a queue entry.
                if (!checkbox.Checked || checkbox.Text == "Select All")
                    continue;
                // Tag holds the UWPApp the box was built for. Its link and name become the queue
                // entry, filed under the UWP subfolder.
                UWPApp app = (UWPApp)checkbox.Tag;
                DownloadLink this_link = new DownloadLink();
                this_link.folder = "UWP";
                this_link.link = app.link;
                this_link.name = app.name;
                downloadLinks.Add(this_link);

            }
            foreach (Control control in BIOSTbl.Controls)
            {
                if (control.GetType().Name != "CheckBox")
                    continue;
                CheckBox checkbox = (CheckBox)control;
                if (!checkbox.Checked || checkbox.Text == "Select All")
                    continue;
                object this_object = checkbox.Tag;
                DownloadLink this_link = new DownloadLink();
                // The BIOS table holds both BIOS and EC objects in Tag, told apart by type name.
                // Both kinds go to the BIOS subfolder and are named by kind plus version, so an EC
                // with version 1.2 is named "EC 1.2".
                if (this_object.GetType().Name.Equals("BIOS"))
                {
                    BIOS this_bios = (BIOS)this_object;
                    this_link.link = this_bios.link;
                    this_link.folder = "BIOS";
                    this_link.name = "BIOS " + this_bios.version;
                }
                else if (this_object.GetType().Name.Equals("EC"))
                {
                    EC this_ec = (EC)this_object;
                    this_link.link = this_ec.link;
                    this_link.folder = "BIOS";
                    this_link.name = "EC " + this_ec.version;
                }
                downloadLinks.Add(this_link);
            }
            foreach (Control control in driversTbl.Controls)
            {
                if (control.GetType().Name != "CheckBox")
                    continue;
                CheckBox checkbox = (CheckBox)control;
                if (!checkbox.Checked || checkbox.Text == "Select All")
                    continue;
                // Tag holds the Driver for the box; each driver lands in the Drivers subfolder
                // under the driver's name.
                Driver driver = (Driver)checkbox.Tag;
                DownloadLink this_link = new DownloadLink();
                this_link.folder = "Drivers";
                // A driver link of "OS" means the file depends on the chosen OS language, so the
                // selected language's own link is downloaded in its place, still filed under the
                // driver's name.
                if (driver.link.Equals("OS"))
                {
                    this_link.link = selectedLanguage.link;
                    this_link.name = driver.name;
                }
                else
                {
                    this_link.link = driver.link;
                    this_link.name = driver.name;
                }
                this_link.name = driver.name;
                downloadLinks.Add(this_link);
            }

            // Maximum is rebuilt from zero over the whole queue: 3600 for each driver, 100 for
            // each other file, plus 100 for each link ending in .zip to cover unpacking it. One
            // UWP .zip and one driver .exe give 100 + 100 + 3600 = 3800.
            progressBar.Maximum = 0;
            foreach (DownloadLink downloadLink in downloadLinks)
            {
                if (downloadLink.folder.Equals("Drivers"))
                {
                    // 3600 matches client_DownloadProgressChanged_Drivers, which multiplies each
                    // percentage by 36, so 100% fills exactly this slot.
                    progressBar.Maximum += 3600;
                }
                else
                {
                    progressBar.Maximum += 100;
                }

                // Only links whose text ends in .zip reserve this extra 100, which
                // worker_ProgressChanged later fills while that archive is unpacked.
                if (downloadLink.link.EndsWith(".zip"))
                {
                    progressBar.Maximum += 100;
                }

            }
        }

        /// <summary>
        /// Creates the kit root and one subfolder for each queued link's category. CreateDirectory
        /// does nothing for a folder that already exists, so a category shared by many links is
        /// harmless. Needs chosenFolder, which startDownloads sets just before calling this.
        /// </summary>
        public void createDirectories()
        {
            System.IO.Directory.CreateDirectory(chosenFolder + parentFolder);
            foreach (DownloadLink link in downloadLinks)
            {
                System.IO.Directory.CreateDirectory(chosenFolder + parentFolder + link.folder + "\\");
            }
        }

        /// <summary>
        /// Starts the download phase. It records the target folder, creates the folders and starts
        /// only the first download; the rest are chained from client_Completed. With an empty queue
        /// nothing starts, so neither the unpack worker nor the script writing in
        /// worker_WorkCompleted runs from here.
        /// </summary>
        public void startDownloads(string folder)
        {
            chosenFolder = folder;
            createDirectories();
            // The head of the queue is never removed here; client_Completed removes it after the
            // file arrives.
            if (downloadLinks.Count > 0)
            {
                downloadFile(downloadLinks[0]);
            }
        }

        /// <summary>
        /// Starts one asynchronous download into the link's category subfolder, named after the
        /// last segment of the URI path. A UWP link ending in /apps/foo.zip is saved as UWP\foo.zip
        /// under the kit root. The method returns at once; progress goes to the handler chosen by
        /// category, and completion goes to client_Completed.
        /// </summary>
        public void downloadFile(DownloadLink download)
        {

            // The Uri constructor throws for a link that is not an absolute URI, before any
            // handler is changed or any download starts.
            Uri uri = new Uri(download.link);
            string fileName = Path.GetFileName(uri.LocalPath);
            // Removes the previous file's handler, so each progress event is counted by exactly
            // one handler for the current file.
            if (clientEvents.Count > 0)
            {
                foreach (DownloadProgressChangedEventHandler this_event in clientEvents)
                {
                    client.DownloadProgressChanged -= this_event;
                }
                // Clearing the list keeps it in step with what is actually attached to the client.
                clientEvents.Clear();
            }
            // The category picks the progress label and the handler: UWP and BIOS share the
            // 100-unit handler, while Drivers uses the 3600-unit one.
            switch (download.folder)
            {
                case "UWP":
                    progressLabel.Text = "Downloading UWP applications...";
                    DownloadProgressChangedEventHandler uwp_event = new DownloadProgressChangedEventHandler(client_DownloadProgressChanged_General);
                    clientEvents.Add(uwp_event);
                    client.DownloadProgressChanged += uwp_event;
                    // Set when a UWP or BIOS file starts. If a driver comes next, the driver
                    // handler then credits this file with 100 rather than 3600 when the new file's
                    // percentage drops.
                    driverPrevious = false;
                    break;

                case "BIOS":
                    progressLabel.Text = "Downloading BIOS and EC updates...";
                    DownloadProgressChangedEventHandler bios_event = new DownloadProgressChangedEventHandler(client_DownloadProgressChanged_General);
                    clientEvents.Add(bios_event);
                    client.DownloadProgressChanged += bios_event;
                    driverPrevious = false;
                    break;

                // driverPrevious is not set here; the driver handler sets it to true on its own
                // first event, after crediting the file before it.
                case "Drivers":
                    progressLabel.Text = "Downloading Drivers...";
                    DownloadProgressChangedEventHandler driver_event = new DownloadProgressChangedEventHandler(client_DownloadProgressChanged_Drivers);
                    clientEvents.Add(driver_event);
                    client.DownloadProgressChanged += driver_event;
                    break;
            }
            // The target path is the kit root plus the category plus the file name from the URI.
            client.DownloadFileAsync(uri, chosenFolder + parentFolder + download.folder + "\\" + fileName);

        }

        /// <summary>
        /// Pins the bar at the end of a full driver slot above the finished total; with two
        /// 100-unit files done it shows 200 + 3600 = 3800.
        /// </summary>
        public void client_DownloadProgressOverride(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar.Value = completedProgress + 3600;
        }
        /// <summary>
        /// Progress for UWP and BIOS files, 100 units each. A percentage lower than the last one
        /// means the client has moved on to a new file, so the finished file's 100 is added to
        /// completedProgress. After one finished file, a report of 40% shows 100 + 40 = 140.
        /// </summary>
        public void client_DownloadProgressChanged_General(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < previousProgress)
            {
                completedProgress += 100;
            }
            // The bar's Value must stay within 0..Maximum; the units reserved in collectLinks keep
            // this sum within that range for the queued files.
            progressBar.Value = completedProgress + e.ProgressPercentage;
            previousProgress = e.ProgressPercentage;
        }

        /// <summary>
        /// Driver progress, scaled by 36 to fill a 3600-unit slot, so 50% shows completedProgress +
        /// 1800. When the percentage drops, the finished file is credited 3600 if driver events
        /// were already arriving and 100 otherwise. The handler then sets driverPrevious to true
        /// for the rest of the driver run.
        /// </summary>
        public void client_DownloadProgressChanged_Drivers(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < previousProgress)
            {
                if (driverPrevious)
                {
                    completedProgress += 3600;
                }
                else
                {
                    completedProgress += 100;
                }
            }
            driverPrevious = true;
            // For example, with 100 done from one UWP file and the driver at 25%, the bar shows
            // 100 + 25 * 36 = 1000.
            progressBar.Value = completedProgress + e.ProgressPercentage * 36;
            previousProgress = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs after every download. On error it shows the exception and returns, leaving the
        /// failed link at the head of the queue; no later download, unpacking or script writing
        /// follows. Otherwise it drops the finished head and starts the next link. Once the queue
        /// is empty it records the bar value and starts the unpack worker.
        /// </summary>
        public void client_Completed(object sender, AsyncCompletedEventArgs args)
        {
            if (args.Error != null)
            {
                MessageBox.Show(args.Error.ToString());
                return;
            }
            // Removing the head only after success is what advances the queue; downloadFile always
            // reads index 0.
            downloadLinks.RemoveAt(0);
            if (downloadLinks.Count > 0)
            {
                downloadFile(downloadLinks[0]);
            }
            else
            {
                progressLabel.Text = "Unpacking downloads...";
                // Saved before unpacking so worker_ProgressChanged can add archive progress on top
                // of the download total.
                completedFirstRound = progressBar.Value;
                // RunWorkerAsync throws if the worker is already busy, and worker must have been
                // assigned by this point.
                worker.RunWorkerAsync();
            }
        }


        /// <summary>
        /// Lists the .zip files directly inside the UWP and Drivers subfolders, without searching
        /// their subfolders, and stores them UWP first in zipFiles. The BIOS folder is not
        /// searched. A missing subfolder adds nothing, so zipFiles may end up empty.
        /// </summary>
        public void findZipFiles()
        {
            // Empty lists stand in for a missing subfolder, so the Concat below always has two
            // sequences to join.
            List<string> driverZipFiles = new();
            List<string> UWPZipFiles = new();
            if (Directory.Exists(chosenFolder + parentFolder + "Drivers\\"))
            {
                driverZipFiles =
              Directory.GetFiles(chosenFolder + parentFolder + "Drivers\\", "*.zip", SearchOption.TopDirectoryOnly).ToList();

            }
            if (Directory.Exists(chosenFolder + parentFolder + "UWP\\"))
            {
                UWPZipFiles =
              Directory.GetFiles(chosenFolder + parentFolder + "UWP\\", "*.zip", SearchOption.TopDirectoryOnly).ToList();

            }
            zipFiles = UWPZipFiles.Concat(driverZipFiles).ToArray();

        }

        public void unzip()
        {
            // With no archives the loop body never runs and no progress is reported.
            for (int i = 0; i < zipFiles.Length; i++)
            {
                string zipFile = zipFiles[i];  //full path to the zip file
                // Cuts the four-character .zip extension and adds a backslash, so Drivers\net.zip
                // is extracted into Drivers\net\ beside it.
                string folder = zipFile.Remove(zipFile.Length - 4) + "\\";
                // ExtractToDirectory throws if an extracted file already exists. An exception here
                // reaches worker_WorkCompleted as e.Error and stops the build.
                ZipFile.ExtractToDirectory(zipFile, folder);
                // Deleting the archive keeps it out of the script scans that follow and out of the
                // final kit archive.
                File.Delete(zipFile);
                // The share of archives done, as a percentage. With 4 archives it reports 25, 50,
                // 75 and then 100.
                double progress = (i + 1.0) / zipFiles.Length;
                worker.ReportProgress((int)(progress * 100));
            }
        }

        /// <summary>
        /// Runs on the worker's background thread and touches only files. Progress reaches the bar
        /// through ReportProgress and worker_ProgressChanged, which the worker raises on the UI
        /// thread.
        /// </summary>
        public void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            findZipFiles();
            unzip();
        }

        /// <summary>
        /// Fills the 100 units reserved for each archive in proportion to the percentage done. With
        /// 2 archives at 50%, the bar is completedFirstRound + 100; at 100% it is
        /// completedFirstRound + 200.
        /// </summary>
        public void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = completedFirstRound + e.ProgressPercentage * zipFiles.Length;
        }

        /// <summary>
        /// Runs after unpacking. An unpack error is shown and stops the build. Otherwise the
        /// category scripts are written first, because createMasterBatch includes only categories
        /// whose pinstall.ps1 already exists, and the archive is made last so it holds every
        /// script. The Buttons step is included only if its pinstall.ps1 is already on disk.
        /// </summary>
        public void worker_WorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.ToString());
                return;
            }
            buildDriversInstall();
            buildUWPPinstall();
            buildBIOSInstall();
            createMasterBatch();
            // On failure zipPackage has already shown the error, so the success text is not set.
            if (!zipPackage())
            {
                return;
            }
            completedLabel.Text = "Kit Successfully Built";
            progressLabel.Visible = false;

        }

        /// <summary>
        /// Writes UWP_ps1.ps1 with one Add-AppxPackage line per app folder, plus a pinstall.ps1
        /// that runs it hidden and waits. Files under UWP are grouped by their directory, so each
        /// extracted archive folder is treated as one app, as is the UWP folder itself for loose
        /// files. Does nothing when the UWP folder is absent.
        /// </summary>
        public void buildUWPPinstall()
        {
            if (Directory.Exists(chosenFolder + parentFolder + "UWP\\"))
            {
                string file_contents = "";
                string[] xmls = Directory.GetFiles(chosenFolder + parentFolder + "UWP\\", "*.xml", SearchOption.AllDirectories);
                // all_files already includes every .xml, so adding xmls again lists each license
                // file twice in its group; the second pass assigns the same values again.
                string[] all_files = Directory.GetFiles(chosenFolder + parentFolder + "UWP\\", "*.*", SearchOption.AllDirectories);
                List<string> all = all_files.ToList();
                all.AddRange(xmls);
                // Groups full paths by parent directory, giving one list per folder.
                List<List<string>> files_list = all.GroupBy(i => Path.GetDirectoryName(i)).Select(grp => grp.ToList()).ToList();

                List<UWPFolder> UWPFolders = new List<UWPFolder>();
                foreach (List<string> group in files_list)
                {
                    UWPFolder ufolder = new UWPFolder();
                    List<string> appx = new List<string>();
                    List<string> msix = new List<string>();
                    for (int i = 0; i < group.Count; i++)
                    {
                        string curr_file = group[i];

                        // Substring tests run on the whole path: any path containing .txt or
                        // .provxml anywhere is ignored, which also keeps .provxml files out of the
                        // .xml branch below.
                        if (new List<string> { ".txt", ".provxml" }.Any(extension => curr_file.Contains(extension)))
                        {
                            // do nothing
                        }
                        else
                        {
                            if (curr_file.Contains(".xml"))
                            {
                                // The license file gives installer_prefix as the file name up to
                                // _License1, so App_License1.xml gives App, and its path is
                                // recorded. If a folder has several, the last one wins.
                                ufolder.installer_prefix = Path.GetFileNameWithoutExtension(curr_file).Split(new[] { "_License1" }, StringSplitOptions.None)[0];
                                ufolder.license = curr_file;
                            }
                            // These are substring checks, so .msixbundle and .appxbundle files
                            // match as well.
                            if (curr_file.Contains(".msix"))
                            {
                                msix.Add(curr_file);
                            }
                            if (curr_file.Contains(".appx"))
                            {
                                appx.Add(curr_file);
                            }
                        }
                    }
                    // Folders with no package, such as one holding only a license or text files,
                    // produce no install line.
                    if (msix.Count == 0 && appx.Count == 0)
                    {
                        continue;
                    }
                    // Set only for folders that reach this point, which are the only ones added to
                    // UWPFolders, so the writing loop below always finds a list.
                    ufolder.dependencies = new List<string>();
                    string folder_path = chosenFolder + parentFolder + "UWP\\";
                    // When an .msix is present it is the main package, and only .appx files whose
                    // paths contain _x64 or _x86 become dependencies. Paths are made relative to
                    // the UWP folder by cutting its prefix, so ...\UWP\App\a.msix becomes
                    // App\a.msix.
                    if (msix.Count > 0)
                    {
                        // msix[0] is the first file in Directory.GetFiles order, which is not
                        // guaranteed to be sorted.
                        ufolder.application = (msix[0]).Substring(folder_path.Length);
                        foreach (string dependency in appx)
                        {
                            if (dependency.Contains("_x64") || dependency.Contains("_x86"))
                            {
                                ufolder.dependencies.Add(dependency.Substring(folder_path.Length));
                            }
                        }
                    }
                    else
                    {


                        // Without an .msix, the first .appx is the main package and no
                        // dependencies are passed.
                        ufolder.application = (appx[0]).Substring(folder_path.Length);

                    }
                    UWPFolders.Add(ufolder);

                }
                // Each line reads Add-AppxPackage -Path "$PSScriptRoot\App\a.msix" -DependencyPath
                // "$PSScriptRoot\App\x64.appx", "$PSScriptRoot\App\x86.appx", with commas only
                // between dependencies. $PSScriptRoot resolves at run time to the UWP folder that
                // holds the script.
                foreach (UWPFolder ufolder in UWPFolders)
                {
                    file_contents += "Add-AppxPackage -Path \"$PSScriptRoot\\" + ufolder.application + "\"";
                    if (ufolder.dependencies.Count > 0)
                    {
                        file_contents += " -DependencyPath";
                        for (int j = 0; j < ufolder.dependencies.Count; j++)
                        {
                            file_contents += " \"$PSScriptRoot\\" + ufolder.dependencies[j] + "\"";
                            if (j < ufolder.dependencies.Count - 1)
                            {
                                file_contents += ",";
                            }
                        }

                    }
                    file_contents += "\n";
                }

                // The launcher runs UWP_ps1.ps1 in a hidden PowerShell window and waits, so the
                // master script does not move on until every package line has run.
                string install_contents = "Start-Process -WindowStyle hidden -Wait powershell -ArgumentList \"-File $PSScriptRoot\\UWP_ps1.ps1\"";

                File.WriteAllText(chosenFolder + parentFolder + "UWP\\UWP_ps1.ps1", file_contents);
                // The existence of this file is what makes createMasterBatch include the UWP step.
                File.WriteAllText(chosenFolder + parentFolder + "UWP\\pinstall.ps1", install_contents);
            }
        }

        /// <summary>
        /// Writes Drivers\pinstall.ps1 with one waiting Start-Process line for each .exe found
        /// anywhere under Drivers, skipping any whose path contains chkdev. The file is written
        /// only if at least one line results, and createMasterBatch uses its existence to decide
        /// whether to run drivers at all.
        /// </summary>
        public void buildDriversInstall()
        {

            if (Directory.Exists(chosenFolder + parentFolder + "Drivers\\"))
            {
                // GetFiles returns an empty array when nothing matches; then file_contents stays
                // empty and no script is written.
                string[] headers = Directory.GetFiles(chosenFolder + parentFolder + "Drivers\\", "*.exe", SearchOption.AllDirectories);

                if (headers == null)
                {
                    return;
                }
                // The prefix ends in a backslash, so cutting its length leaves a path relative to
                // the Drivers folder.
                string prefix = chosenFolder + parentFolder + "Drivers\\";
                for (int i = 0; i < headers.Length; i++)
                {
                    // Rewrites each path relative to the script's own folder, so
                    // ...\Drivers\net\setup.exe becomes $PSScriptRoot\net\setup.exe and resolves
                    // wherever the kit folder is placed.
                    headers[i] = "$PSScriptRoot\\" + headers[i].Substring(prefix.Length);
                }

                string file_contents = "";

                foreach (string header in headers)
                {
                    // The test is a case-sensitive substring match anywhere in the relative path,
                    // including folder names.
                    if (header.Contains("chkdev"))
                    {
                        continue;
                    }
                    if (header.Contains("Win"))
                    {
                        // Start-Process -Wait runs the installers one after another in GetFiles
                        // order; the process object from -PassThru is discarded by Out-Null.
                        file_contents += "Start-Process -Wait \"" + header + "\" -PassThru | Out-Null\n";
                    }
                    else
                    {
                        file_contents += "Start-Process -Wait \"" + header + "\" -PassThru | Out-Null\n";
                    }
                }
                // An empty script is never written, so a Drivers folder with no installers adds no
                // step to the master script.
                if (!String.IsNullOrEmpty(file_contents))
                {
                    File.WriteAllText(chosenFolder + parentFolder + "Drivers\\pinstall.ps1", file_contents);
                }

            }
        }

        /// <summary>
        /// Always copies the embedded BIOSEC_Updater.ps1 resource into the BIOS folder, creating
        /// the folder if needed. It then writes BIOS\pinstall.ps1, which runs the updater with one
        /// to three .exe paths as arguments. With no .exe, or more than three, no pinstall.ps1 is
        /// written and the master script skips the BIOS step.
        /// </summary>
        public void buildBIOSInstall()
        {
            // The resource name is the assembly's default namespace plus the file name;
            // GetManifestResourceStream returns null when no resource has that name.
            using (var updater_script = Assembly.GetExecutingAssembly()
     .GetManifestResourceStream("BelroTix.BIOSEC_Updater.ps1"))
            {
                string output_folder = chosenFolder + parentFolder + "BIOS\\";
                var outputFilePath = Path.Combine(output_folder, "BIOSEC_Updater.ps1");

                if (!Directory.Exists(output_folder))
                {
                    Directory.CreateDirectory(output_folder);
                }

                using (var fileStream = File.Create(outputFilePath))
                {
                    // With a null stream the copy is skipped, leaving an empty updater file.
                    updater_script?.CopyTo(fileStream);
                }
            }

            // Always true here because the folder was created just above if missing.
            if (Directory.Exists(chosenFolder + parentFolder + "BIOS\\"))
            {
                string[] headers = Directory.GetFiles(chosenFolder + parentFolder + "BIOS\\", "*.exe", SearchOption.AllDirectories);
                if (headers == null)
                {
                    return;
                }
                // Kept as a literal so PowerShell, not this program, resolves the folder when the
                // script runs.
                string script_root = "$PSScriptRoot\\";
                for (int i = 0; i < headers.Length; i++)
                {
                    string file = Path.GetFileName(headers[i]);
                    // Parentheses in a file name become underscores, and the file is moved to the
                    // top of the BIOS folder under the new name, so bios(1).exe becomes
                    // bios_1_.exe. File.Move throws if a file with the new name already exists.
                    if (file.Contains("(") || file.Contains(")"))
                    {
                        file = file.Replace("(", "_");
                        file = file.Replace(")", "_");
                        File.Move(headers[i], chosenFolder + parentFolder + "BIOS\\" + file);
                    }
                    // Only the file name is kept, so each argument is $PSScriptRoot\ plus the
                    // name, pointing at the top of the BIOS folder.
                    headers[i] = script_root + file;
                }


                // Arguments are positional in GetFiles order: the first path is passed as bios,
                // the second as ec and the third as mstar. The updater script is a .ps1, so it
                // never appears in this .exe list.
                if (headers.Length == 3)
                {
                    string bios = headers[0];
                    string ec = headers[1];
                    string mstar = headers[2];
                    string pin_contents = string.Format("Start-Process -WindowStyle hidden -Wait powershell -ArgumentList \"{0}BIOSEC_Updater.ps1\",\"{1}\", \"{2}\", \"{3}\"", script_root, bios, ec, mstar);
                    File.WriteAllText(chosenFolder + parentFolder + "BIOS\\pinstall.ps1", pin_contents);
                }
                else if (headers.Length == 2)
                {
                    string bios = headers[0];
                    string ec = headers[1];
                    // With two files the text is Start-Process -WindowStyle hidden -Wait
                    // powershell -ArgumentList "$PSScriptRoot\BIOSEC_Updater.ps1",
                    // "$PSScriptRoot\a.exe", "$PSScriptRoot\b.exe".
                    string pin_contents = string.Format("Start-Process -WindowStyle hidden -Wait powershell -ArgumentList \"{0}BIOSEC_Updater.ps1\", \"{1}\", \"{2}\"", script_root, bios, ec);
                    File.WriteAllText(chosenFolder + parentFolder + "BIOS\\pinstall.ps1", pin_contents);
                }
                else if (headers.Length == 1)
                {
                    string bios = headers[0];
                    string pin_contents = string.Format("Start-Process -WindowStyle hidden -Wait powershell -ArgumentList \"{0}BIOSEC_Updater.ps1\", \"{1}\"", script_root, bios);
                    File.WriteAllText(chosenFolder + parentFolder + "BIOS\\pinstall.ps1", pin_contents);
                }

            }
        }

        /// <summary>
        /// Writes Buttons\install.ps1, which first creates a fixed set of current-user registry
        /// keys for the given markName and then sets values from each ComboBox's selected Function
        /// in btnTbl. It also writes a Buttons\pinstall.ps1 that runs install.ps1 hidden. The key
        /// layout differs by case: a Button\Key\N layout with four or six keys, an Assign\NNN
        /// layout where every slot gets a 001 subkey, and a TabletPC ButtonMaps layout with three
        /// buttons in four orientations each.
        /// </summary>
        public void buildAppButtonBatch(TableLayoutPanel btnTbl, string markName)
        {
            string powerShellContent = "";
            string applicationCommands = "";
            // markName must match a case label exactly; any other text falls to default.
            switch (markName)
            {
                case "FZ-55[A/B/C] (MK1)":
                    // Each key is created with New-Item -Force only when Test-Path finds it
                    // missing, so running the script twice changes nothing here.
                    powerShellContent += "$home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\"\r\n";
                    powerShellContent += "If (-NOT (Test-Path $home_path)){\r\n    New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$sub_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\\Key\"\r\nIf (-NOT (Test-Path $sub_home_path)){\r\n    New-Item $sub_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f1_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\0\"\r\nIf (-NOT (Test-Path $f1_key_path)){\r\n    New-Item $f1_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f2_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\1\"\r\nIf (-NOT (Test-Path $f2_key_path)){\r\n    New-Item $f2_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f3_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\2\"\r\nIf(-NOT (Test-Path $f3_key_path)){\r\n    New-Item $f3_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f4_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\3\"\r\nIf(-NOT (Test-Path $f4_key_path)){\r\n    New-Item $f4_key_path -Force | Out-Null\r\n}\r\n";
                    // Every ComboBox in the table must have a Function selected, and a Function
                    // marked child must carry an application; both are read without null checks.
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            // A plain function writes one DWORD named regname with its value at
                            // registrylocation, but only when its type is REG_DWORD. A child
                            // function writes that DWORD plus an ExpandString named pathreg
                            // holding the application path in literal double quotes, built with
                            // PowerShell backtick escapes, but only when pathtype is REG_SZ. Other
                            // types write nothing.
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    // value is inserted without quotes, so it reaches PowerShell
                                    // as a bare token, as in -Value 3.
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                case "FZ-55[D/E/F] (MK2)":
                    powerShellContent += "$home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\"\r\n";
                    powerShellContent += "If (-NOT (Test-Path $home_path)){\r\n    New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$sub_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\\Key\"\r\nIf (-NOT (Test-Path $sub_home_path)){\r\n    New-Item $sub_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f1_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\0\"\r\nIf (-NOT (Test-Path $f1_key_path)){\r\n    New-Item $f1_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f2_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\1\"\r\nIf (-NOT (Test-Path $f2_key_path)){\r\n    New-Item $f2_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f3_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\2\"\r\nIf(-NOT (Test-Path $f3_key_path)){\r\n    New-Item $f3_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f4_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\3\"\r\nIf(-NOT (Test-Path $f4_key_path)){\r\n    New-Item $f4_key_path -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                case "FZ-55[G/J] (MK3)":
                    // Assign layout: slots 000 to 007 are created, each with a 001 subkey, before
                    // any value is written.
                    powerShellContent += "$root_path = \"HKCU:\\SOFTWARE\\Lorvolin\\Hotkey\\PButtonKey\"\r\n";
                    powerShellContent += "If (-NOT(Test-Path $root_path)){\r\n\t New-Item $root_path -Force | Out-Null \r\n}\r\n";
                    powerShellContent += "$home_path =\"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $home_path)){\r\n\t New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path)){\r\n\t New-Item $A1_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path1)){\r\n\t New-Item $A1_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path)){\r\n\t New-Item $A2_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path1)){\r\n\t New-Item $A2_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path)){\r\n\t New-Item $A3_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path1)){\r\n\t New-Item $A3_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path= \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A4_home_path)){\r\n\t New-Item $A4_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A4_home_path1)){\r\n\t New-Item $A4_home_path1 -Force | Out-Null\r\n}\r\n";

                    powerShellContent += "$A1_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path_Key)){\r\n\t New-Item $A1_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path_Key_1)){\r\n\t New-Item $A1_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path_Key)){\r\n\t New-Item $A2_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path_Key_1)){\r\n\t New-Item $A2_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\"\r\n";
                    powerShellContent += "$A3_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\006\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path_Key)){\r\n\t New-Item $A3_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\006\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path_Key_1)){\r\n\t New-Item $A3_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\007\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A4_home_path_Key)){\r\n\t New-Item $A4_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\007\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A4_home_path_Key_1)){\r\n\t New-Item $A4_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    // Unlike the Key layout, the path value goes into the 001
                                    // subkey under registrylocation, the kind of subkey the lines
                                    // above create for each slot.
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\\001\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                // Same Key layout as the first two cases but with six keys, 0 to 5.
                case "FZ-G2[A/B/C/D] (MK1)":
                    powerShellContent += "$home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\"\r\n";
                    powerShellContent += "If (-NOT (Test-Path $home_path)){\r\n    New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$sub_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\Button\\Key\"\r\nIf (-NOT (Test-Path $sub_home_path)){\r\n    New-Item $sub_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f1_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\0\"\r\nIf (-NOT (Test-Path $f1_key_path)){\r\n    New-Item $f1_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f2_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\1\"\r\nIf (-NOT (Test-Path $f2_key_path)){\r\n    New-Item $f2_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f3_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\2\"\r\nIf(-NOT (Test-Path $f3_key_path)){\r\n    New-Item $f3_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f4_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\3\"\r\nIf(-NOT (Test-Path $f4_key_path)){\r\n    New-Item $f4_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f5_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\4\"\r\nIf(-NOT (Test-Path $f5_key_path)){\r\n    New-Item $f5_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f6_key_path = \"HKCU:\\Software\\Lorvolin\\HotKey\\Button\\Key\\5\"\r\nIf(-NOT (Test-Path $f6_key_path)){\r\n    New-Item $f6_key_path -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                // Assign layout with six slots, 000 to 005, each with a 001 subkey.
                case "FZ-G2[E/F/G/H] (MK2)":
                    powerShellContent += "$root_path = \"HKCU:\\SOFTWARE\\Lorvolin\\Hotkey\\PButtonKey\"\r\n";
                    powerShellContent += "If (-NOT(Test-Path $root_path)){\r\n\t New-Item $root_path -Force | Out-Null \r\n}\r\n";
                    powerShellContent += "$home_path =\"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $home_path)){\r\n\t New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path)){\r\n\t New-Item $A1_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path1)){\r\n\t New-Item $A1_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path)){\r\n\t New-Item $A2_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path1)){\r\n\t New-Item $A2_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path)){\r\n\t New-Item $A3_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path1)){\r\n\t New-Item $A3_home_path1 -Force | Out-Null\r\n}\r\n";

                    powerShellContent += "$A1_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path_Key)){\r\n\t New-Item $A1_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path_Key_1)){\r\n\t New-Item $A1_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path_Key)){\r\n\t New-Item $A2_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path_Key_1)){\r\n\t New-Item $A2_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path_Key)){\r\n\t New-Item $A3_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path_Key_1)){\r\n\t New-Item $A3_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    // As in the other Assign cases, the path value goes under the
                                    // 001 subkey of registrylocation.
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\\001\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                // Both labels share one body, the eight-slot Assign layout.
                case "FZ-40[A/B/C/D] (MK1)":
                case "FZ-40[A/B/C/D] (MK2)":

                    powerShellContent += "$root_path = \"HKCU:\\SOFTWARE\\Lorvolin\\Hotkey\\PButtonKey\"\r\n";
                    powerShellContent += "If (-NOT(Test-Path $root_path)){\r\n\t New-Item $root_path -Force | Out-Null \r\n}\r\n";
                    powerShellContent += "$home_path =\"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $home_path)){\r\n\t New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path)){\r\n\t New-Item $A1_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\000\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path1)){\r\n\t New-Item $A1_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path)){\r\n\t New-Item $A2_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\001\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path1)){\r\n\t New-Item $A2_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path)){\r\n\t New-Item $A3_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\002\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path1)){\r\n\t New-Item $A3_home_path1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path= \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A4_home_path)){\r\n\t New-Item $A4_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\003\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A4_home_path1)){\r\n\t New-Item $A4_home_path1 -Force | Out-Null\r\n}\r\n";

                    powerShellContent += "$A1_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A1_home_path_Key)){\r\n\t New-Item $A1_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A1_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\004\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A1_home_path_Key_1)){\r\n\t New-Item $A1_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A2_home_path_Key)){\r\n\t New-Item $A2_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A2_home_path_Key_1)){\r\n\t New-Item $A2_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A2_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\005\"\r\n";
                    powerShellContent += "$A3_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\006\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A3_home_path_Key)){\r\n\t New-Item $A3_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A3_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\006\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A3_home_path_Key_1)){\r\n\t New-Item $A3_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path_Key = \"HKCU:\\SOFTWARE\\Lorvolin\\HotKey\\PButtonKey\\Assign\\007\"\r\n";
                    powerShellContent += "If(-NOT(Test-Path $A4_home_path_Key)){\r\n\t New-Item $A4_home_path_Key -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$A4_home_path_Key_1 = \"HKCU:\\Software\\Lorvolin\\HotKey\\PButtonKey\\Assign\\007\\001\"\r\n";
                    powerShellContent += "If(-NOT (Test-Path $A4_home_path_Key_1)){\r\n\t New-Item $A4_home_path_Key_1 -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\\001\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                case "CF-33[G/J/K/R/S/X/1/2/3] (MK2)":
                    // TabletPC ButtonMaps layout: buttons 0 to 2, each with PrimaryLandscape,
                    // PrimaryPortrait, SecondaryLandscape and SecondaryPortrait subkeys.
                    powerShellContent += "$home_path = \"HKCU:\\Control Panel\\TabletPC\"\r\n";
                    powerShellContent += "If (-NOT (Test-Path $home_path)){\r\n    New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$sub_home_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\"\r\nIf (-NOT (Test-Path $sub_home_path)){\r\n    New-Item $sub_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f1_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f1_key_path)){\r\n    New-Item $f1_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f2_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f2_key_path)){\r\n    New-Item $f2_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f3_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f3_key_path)){\r\n    New-Item $f3_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f4_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f4_key_path)){\r\n    New-Item $f4_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f5_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f5_key_path)){\r\n    New-Item $f5_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f6_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f6_key_path)){\r\n    New-Item $f6_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f7_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f7_key_path)){\r\n    New-Item $f7_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f8_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f8_key_path)){\r\n    New-Item $f8_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f9_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f9_key_path)){\r\n    New-Item $f9_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f10_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f10_key_path)){\r\n    New-Item $f10_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f11_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f11_key_path)){\r\n    New-Item $f11_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f12_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f12_key_path)){\r\n    New-Item $f12_key_path -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                // Same ButtonMaps layout and value writing as the case above.
                case "CF-33[T/U/4/5] (MK3)":

                    powerShellContent += "$home_path = \"HKCU:\\Control Panel\\TabletPC\"\r\n";
                    powerShellContent += "If (-NOT (Test-Path $home_path)){\r\n    New-Item $home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$sub_home_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\"\r\nIf (-NOT (Test-Path $sub_home_path)){\r\n    New-Item $sub_home_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f1_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f1_key_path)){\r\n    New-Item $f1_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f2_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f2_key_path)){\r\n    New-Item $f2_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f3_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f3_key_path)){\r\n    New-Item $f3_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f4_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\0\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f4_key_path)){\r\n    New-Item $f4_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f5_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f5_key_path)){\r\n    New-Item $f5_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f6_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f6_key_path)){\r\n    New-Item $f6_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f7_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f7_key_path)){\r\n    New-Item $f7_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f8_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\1\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f8_key_path)){\r\n    New-Item $f8_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f9_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\PrimaryLandscape\"\r\nIf (-NOT (Test-Path $f9_key_path)){\r\n    New-Item $f9_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f10_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\PrimaryPortrait\"\r\nIf (-NOT (Test-Path $f10_key_path)){\r\n    New-Item $f10_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f11_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\SecondaryLandscape\"\r\nIf (-NOT (Test-Path $f11_key_path)){\r\n    New-Item $f11_key_path -Force | Out-Null\r\n}\r\n";
                    powerShellContent += "$f12_key_path = \"HKCU:\\Control Panel\\TabletPC\\ButtonMaps\\2\\SecondaryPortrait\"\r\nIf (-NOT (Test-Path $f12_key_path)){\r\n    New-Item $f12_key_path -Force | Out-Null\r\n}\r\n";
                    foreach (Control group_control in btnTbl.Controls)
                    {
                        if (group_control.GetType().Name.Equals("ComboBox"))
                        {
                            Function this_group_func = (Function)((ComboBox)group_control).SelectedItem;
                            if (!this_group_func.child)
                            {
                                if (this_group_func.type == "REG_DWORD")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                }
                            }
                            else
                            {
                                if (this_group_func.application.pathtype == "REG_SZ")
                                {
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.regname + "\" -Value " + this_group_func.value + " -PropertyType DWORD -Force | Out-Null\r\n";
                                    applicationCommands += "New-ItemProperty -Path \"" + this_group_func.registrylocation + "\" -Name \"" + this_group_func.application.pathreg + "\" ` -Value \"`\"" + this_group_func.application.path + "`\"\"` -PropertyType ExpandString -Force | Out-Null\r\n";

                                }
                            }


                        }

                    }
                    break;
                // An unknown mark writes a plain text line containing the mark name instead of key
                // creation and skips the ComboBox values, so install.ps1 holds no commands from
                // the table.
                default:
                    powerShellContent += "Something went wrong. " + markName;
                    break;
            }
            // Written whether or not any downloads were queued, so the master script can apply
            // button settings on their own.
            Directory.CreateDirectory(chosenFolder + parentFolder + "Buttons\\");
            File.WriteAllText(chosenFolder + parentFolder + "Buttons\\install.ps1", powerShellContent + applicationCommands);
            // pinstall.ps1 runs install.ps1 in a hidden PowerShell window and waits for it.
            string pin_contents = string.Format("Start-Process -WindowStyle hidden -Wait powershell -arg {0}", "$PSScriptRoot\\install.ps1");
            File.WriteAllText(chosenFolder + parentFolder + "Buttons\\pinstall.ps1", pin_contents);


            // downloadLinks is empty both when nothing was queued and after every download has
            // finished, so in either case this method completes the kit itself by writing the
            // master script and the archive. A Maximum of 1 followed by one PerformStep fills the
            // bar, because PerformStep clamps the value to Maximum.
            if (downloadLinks.Count == 0)
            {
                progressBar.Maximum = 1;
                progressBar.Value = 0;
                createMasterBatch();
                if (!zipPackage())
                {
                    return;
                }
                // Reached only after a successful zipPackage, which has already shown exitLabel.
                progressBar.PerformStep();
                completedLabel.Text = "Kit Successfully Built";
                progressLabel.Visible = false;
                exitLabel.Visible = true;

            }


        }

        /// <summary>
        /// Writes the kit-root pinstall.ps1, which runs each category's pinstall.ps1 in the fixed
        /// order Drivers, UWP, Buttons, BIOS, each in its own waited PowerShell process. Only
        /// categories whose pinstall.ps1 exists at call time are included, so the category scripts
        /// must be written first. It then writes a pinstall.vbs launcher to both the desktop and
        /// the kit root.
        /// </summary>
        public void createMasterBatch()
        {
            string master_ps1 = "";
            string formLoading1 = "";
            string formLoading2 = "";
            string formLoading3 = "";

            // Opens the script by declaring a loading form that is never shown; each section below
            // builds and shows its own form.
            master_ps1 += "[void] [System.Reflection.Assembly]::LoadWithPartialName(\"System.Windows.Forms\")\r\n$Form = New-Object System.Windows.Forms.Form\r\n$Form.Text = \"Loading\"\r\n$Form.Size = New-Object System.Drawing.Size(300,100)\r\n$Form.StartPosition = \"CenterScreen\"";
            // The Drivers step is present only if buildDriversInstall found at least one
            // installer.
            if (File.Exists(chosenFolder + parentFolder + "Drivers\\pinstall.ps1"))
            {
                // Each section shows a loading form whose bar steps from 1 to 100 with a 50 ms
                // sleep per step, about 5 seconds, before its installer starts.
                formLoading1 = "\r\n                Add-Type -AssemblyName System.Windows.Forms\r\n\r\n                $Form = New-Object System.Windows.Forms.Form\r\n                $Form.Text = \"Loading\"\r\n                $Form.Size = New-Object System.Drawing.Size(300,100)\r\n                $Form.StartPosition = \"CenterScreen\"\r\n\r\n                $Label = New-Object System.Windows.Forms.Label\r\n                $Label.Text = \"Loading Drivers Configurations\"\r\n                $Label.AutoSize = $true\r\n                $Label.Location = New-Object System.Drawing.Size(10,10)\r\n                $Form.Controls.Add($Label)\r\n\r\n                $ProgressBar = New-Object System.Windows.Forms.ProgressBar\r\n                $ProgressBar.Location = New-Object System.Drawing.Size(10,40)\r\n                $ProgressBar.Size = New-Object System.Drawing.Size(260,20)\r\n                $Form.Controls.Add($ProgressBar)\r\n\r\n                $Form.Show()\r\n                for ($i = 1; $i -le 100; $i++) {\r\n                    $ProgressBar.Value = $i\r\n                    $Form.Refresh()\r\n                    Start-Sleep -Milliseconds 50 # Adjust this to control how long the loading screen displays\r\n                 }\r\n                $Label.Visible = $false\r\n                $ProgressBar.Visible = $false\r\n                ";

                master_ps1 += formLoading1 + "\n";
                master_ps1 += "Start-Process powershell -Wait -ArgumentList \"-File $PSScriptRoot\\Drivers\\pinstall.ps1\" -PassThru |Out-Null\n";
                // After the drivers finish, a second label reports success on the same form for 2
                // seconds, then the form is disposed.
                master_ps1 += "$Label2 = New-Object System.Windows.Forms.Label\r\n                $Label2.Text = \"Drivers Successfully Installed\"\r\n                $Label2.AutoSize = $true\r\n                $Label2.Location = New-Object System.Drawing.Size(10,10)\r\n                $Form.Controls.Add($Label2)\r\n                $Form.Show()\r\n$Form.Refresh()\r\nStart-Sleep -Seconds 2\r\n                $Form.Dispose()\r\n";
            }

            // Present only if buildUWPPinstall found the UWP folder.
            if (File.Exists(chosenFolder + parentFolder + "UWP\\pinstall.ps1"))
            {
                formLoading2 = "\r\n                Add-Type -AssemblyName System.Windows.Forms\r\n\r\n                $Form = New-Object System.Windows.Forms.Form\r\n                $Form.Text = \"Loading\"\r\n                $Form.Size = New-Object System.Drawing.Size(300,100)\r\n                $Form.StartPosition = \"CenterScreen\"\r\n\r\n                $Label = New-Object System.Windows.Forms.Label\r\n                $Label.Text = \"Loading UWP Configurations\"\r\n                $Label.AutoSize = $true\r\n                $Label.Location = New-Object System.Drawing.Size(10,10)\r\n                $Form.Controls.Add($Label)\r\n\r\n                $ProgressBar = New-Object System.Windows.Forms.ProgressBar\r\n                $ProgressBar.Location = New-Object System.Drawing.Size(10,40)\r\n                $ProgressBar.Size = New-Object System.Drawing.Size(260,20)\r\n                $Form.Controls.Add($ProgressBar)\r\n\r\n                $Form.Show()\r\n\r\n                for ($i = 1; $i -le 100; $i++) {\r\n                    $ProgressBar.Value = $i\r\n                    $Form.Refresh()\r\n                    Start-Sleep -Milliseconds 50 # Adjust this to control how long the loading screen displays\r\n                 }\r\n\r\n                $Form.Dispose()\r\n                ";

                master_ps1 += formLoading2 + "\n";
                master_ps1 += "Start-Process powershell -Wait -ArgumentList \"-File $PSScriptRoot\\UWP\\pinstall.ps1\" -PassThru |Out-Null\n";

            }

            // Present only if buildAppButtonBatch has already run for this kit folder.
            if (File.Exists(chosenFolder + parentFolder + "Buttons\\pinstall.ps1"))
            {

                formLoading3 = "\r\n                Add-Type -AssemblyName System.Windows.Forms\r\n\r\n                $Form = New-Object System.Windows.Forms.Form\r\n                $Form.Text = \"Loading\"\r\n                $Form.Size = New-Object System.Drawing.Size(300,100)\r\n                $Form.StartPosition = \"CenterScreen\"\r\n\r\n                $Label = New-Object System.Windows.Forms.Label\r\n                $Label.Text = \"Loading Buttons Configurations\"\r\n                $Label.AutoSize = $true\r\n                $Label.Location = New-Object System.Drawing.Size(10,10)\r\n                $Form.Controls.Add($Label)\r\n\r\n                $ProgressBar = New-Object System.Windows.Forms.ProgressBar\r\n                $ProgressBar.Location = New-Object System.Drawing.Size(10,40)\r\n                $ProgressBar.Size = New-Object System.Drawing.Size(260,20)\r\n                $Form.Controls.Add($ProgressBar)\r\n\r\n                $Form.Show()\r\n\r\n                for ($i = 1; $i -le 100; $i++) {\r\n                    $ProgressBar.Value = $i\r\n                    $Form.Refresh()\r\n                    Start-Sleep -Milliseconds 50 # Adjust this to control how long the loading screen displays\r\n                 }\r\n\r\n                $Form.Dispose()\r\n                ";

                master_ps1 += formLoading3 + "\n";
                master_ps1 += "Start-Process powershell -Wait -ArgumentList \"-File $PSScriptRoot\\Buttons\\pinstall.ps1\" -PassThru |Out-Null\n";

            }

            // BIOS runs last and shows no loading form.
            if (File.Exists(chosenFolder + parentFolder + "BIOS\\pinstall.ps1"))
            {
                master_ps1 += "Start-Process powershell -Wait -ArgumentList \"-File $PSScriptRoot\\BIOS\\pinstall.ps1\" -PassThru |Out-Null\n";
            }

            // Overwrites any earlier master script, so a later call reflects whichever category
            // scripts exist by then.
            File.WriteAllText(chosenFolder + parentFolder + "pinstall.ps1", master_ps1);

            string master_vbs = "";

            master_vbs += "scriptDir = CreateObject(\"Scripting.FileSystemObject\").GetParentFolderName(WScript.ScriptFullName)\n";
            // The launcher finds the folder the .vbs file sits in and has PowerShell start an
            // elevated PowerShell (Verb RunAs) that runs pinstall.ps1 from that folder with
            // execution policy Unrestricted for that process. CHR(34) supplies the double quotes
            // around the inner command.
            master_vbs += "strCommand = \"powershell.exe -c \" & CHR(34) & \"Start-Process powershell.exe -Verb RunAS -ArgumentList '-ExecutionPolicy Unrestricted -File \" & scriptDir & \"\\pinstall.ps1\" & \"'\" & CHR(34)\n";
            master_vbs += "Set WshShell = CreateObject(\"WScript.Shell\")\n";
            master_vbs += "Set WshShellExec = WshShell.Exec(strCommand)";

            // The desktop folder of the current user is where the first launcher copy is written.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string current_folder = chosenFolder + parentFolder;
            File.WriteAllText(desktop + "\\pinstall.vbs", master_vbs);
            File.WriteAllText(current_folder + "\\pinstall.vbs", master_vbs);
        }


        /// <summary>
        /// Archives the kit folder into a .zip with the same name, placed beside it in
        /// chosenFolder, and replaces any earlier archive. If the delete or the creation fails, it
        /// shows the exception, leaves exitLabel hidden and returns false; callers then skip their
        /// success text.
        /// </summary>
        public bool zipPackage()
        {

            // Drops the trailing backslash, so with chosenFolder C:\Out the archive path becomes
            // C:\Out\<kit name>.zip.
            string folderName = parentFolder.Substring(0, parentFolder.Length - 1);
            string filePathName = chosenFolder + folderName + ".zip";
            try
            {
                // The old archive is removed first because CreateFromDirectory throws when the
                // target file already exists.
                if (File.Exists(filePathName))
                {
                    File.Delete(filePathName);
                }
                // CreateFromDirectory puts the folder's contents, not the folder itself, at the
                // archive root.
                ZipFile.CreateFromDirectory(chosenFolder + parentFolder, filePathName);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }

            exitLabel.Visible = true;
            return true;
        }




    }
}
