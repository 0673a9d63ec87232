/*
 * Runs one update from start to launch. RunAutoUpdate reads optional settings, with most defaults
 * derived from the branch name, then downloads the manifest and hands it to a Checker that fetches
 * changed files. When files were fetched, the release folder is archived into a timestamped zip.
 * When the Checker throws, the newest matching zip is extracted in place of the renamed folder.
 * SetForm must be called before RunAutoUpdate because the title update dereferences the form, the
 * launch paths need the argument array, and showMsgAndExitApp must be assigned because every path
 * calls it except cancellation and a declined offline prompt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Configuration;
using System.Collections.Specialized;

namespace TorbeTra
{
    public class AutoUpdateWorker
    {
        // Listener framework
        public delegate void ShowMessageAndExitApplication(String errorMsg);
        /// <summary>
        /// progress is a fraction from 0 to 1: 0f while loading, 1f on finish, and the Checker's
        /// queue ratio in between.
        /// </summary>
        public delegate void UpdateProgressDelegate(float progress, String msg);

        // Listeners
        public ShowMessageAndExitApplication showMsgAndExitApp { get; set; }

        private string[] m_commandlineArgs;
        /// <summary>
        /// Kept so StopAllThreads can reach the Checker created inside RunAutoUpdate; it stays null
        /// until the manifest is downloaded, so a stop request before then does nothing.
        /// </summary>
        private Checker m_checker;
        /// <summary>
        /// Set on connection failure, on rollback and on a normal finish; it stays false after
        /// cancellation and when the manifest request returns no data.
        /// </summary>
        private bool m_isFinished;
        private Form1 m_form;

        public void SetCommandLineArgs(string[] args)
        {
            this.m_commandlineArgs = args;
        }

        public void StopAllThreads()
        {
            if (m_checker != null)
            {
                m_checker.StopAllThreads();
            }
        }

        public void SetForm(Form1 form)
        {
            m_form = form;
        }

        public bool IsFinished()
        {
            return m_isFinished;
        }

        public void RunAutoUpdate(UpdateProgressDelegate update)
        {

            // Indicate the program is loading
            update(0f, "Load settings...");

            // Load configuration
            NameValueCollection appSettings = ConfigurationManager.AppSettings;
            // A null from AppSettings means the key is absent, so each setting falls back to a
            // default.
            string baseAddress = appSettings.Get("BaseAddress");
            if (baseAddress == null)
            {
                baseAddress = "http://services.selmetix.com/";
            }
            // Later defaults derive from branch, so it is resolved first; for branch "Release" the
            // manifest becomes app_release/manifest_release.xml, the saved copy
            // manifest_release.xml and the zip prefix Release_.
            string branch = appSettings.Get("BinaryBranch");
            if (branch == null)
            {
                branch = "Release";
            }
            // RunAutoUpdate may run off the UI thread, so the title is posted through BeginInvoke
            // when the form's handle belongs to another thread.
            if (m_form.InvokeRequired)
            {
                m_form.BeginInvoke(new MethodInvoker(delegate
                {
                    m_form.Text = "SelmeTix Updater - " + branch + " branch";
                }));
            }
            else
            {
                m_form.Text = "SelmeTix Updater - " + branch + " branch";
            }
            string manifestLocation = appSettings.Get("ManifestLocation");
            if (manifestLocation == null)
            {
                manifestLocation = "app_" + branch.ToLower() + "/manifest_" + branch.ToLower() + ".xml";
            }
            string savedManifestName = appSettings.Get("SavedManifestName");
            if (savedManifestName == null)
            {
                savedManifestName = "manifest_" + branch.ToLower() + ".xml";
            }
            string executableLocation = appSettings.Get("ExecutableLocation");
            if (executableLocation == null)
            {
                executableLocation = "C:\\SelmeTix\\" + branch + "\\Player.exe";
            }
            string zipNamePrefix = appSettings.Get("ZipNamePrefix");
            if (zipNamePrefix == null)
            {
                zipNamePrefix = branch + "_";
            }
            string releaseFolder = appSettings.Get("ReleaseFolder");
            if (releaseFolder == null)
            {
                releaseFolder = branch;
            }
            // Only the exact string "yes" skips the offline prompt; any other value, including
            // "Yes", shows it.
            string skipOfflineCheck = appSettings.Get("SkipOfflineCheck");
            if (skipOfflineCheck == null)
            {
                skipOfflineCheck = "no";
            }


            // Indicate the program is loading
            update(0f, "Preparing...");

            Downloader downloader = new Downloader();
            downloader.setBaseAddress(baseAddress);
            byte[] xmlData;
            try
            {
                // A transport failure makes this throw, while a non-success status returns null,
                // which is handled after the catch.
                xmlData = downloader.getWebObject(manifestLocation);
            }
            catch (Exception e) // There was a problem connecting
            {
                m_isFinished = true;
                Console.WriteLine("Got exception: " + e.Message);
                // With the offline check skipped, the dialog is bypassed and any existing
                // installation is launched directly.
                var dlgResult = skipOfflineCheck == "yes" ? DialogResult.Yes : MessageBox.Show("It seems there is no internet connection. Would you like to try and run in offline mode?", "No Internet", MessageBoxButtons.YesNo);
                if (dlgResult == DialogResult.Yes)
                {
                    if (File.Exists(executableLocation))
                    {
                        Directory.SetCurrentDirectory(Path.GetDirectoryName(executableLocation));
                        // Each argument is wrapped in double quotes with inner quotes
                        // backslash-escaped, so an argument containing spaces stays one argument:
                        // a "b" is passed as "a \"b\"".
                        Process.Start(executableLocation, String.Join(" ", m_commandlineArgs.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"")));
                        showMsgAndExitApp("");
                    }
                    else
                    {
                        showMsgAndExitApp("File not found: " + executableLocation);
                    }
                    Application.Exit();
                }
                else
                {
                    Application.Exit();
                }
                return;
            }
            if (xmlData == null)
            {
                Console.WriteLine("Could not download " + manifestLocation);
                showMsgAndExitApp("Could not download " + manifestLocation);
                return;
            }

            // The manifest is written relative to the current directory before any file is
            // checked.
            File.WriteAllBytes(savedManifestName, xmlData);

            Checker checker = new Checker(branch, xmlData, baseAddress);
            // Connect the delegate to the progress to update the progress bar
            checker.update += update;
            m_checker = checker;
            try
            {
                // run returns true only when at least one file was queued, and throws when a
                // download, digest check or manifest read failed, which sends control to the
                // rollback.
                if (checker.run() && !checker.IsCanceled()) // If files were downloaded, and not canceled, then zip the release folder
                {
                    StringBuilder zipFileName = new StringBuilder();
                    zipFileName.Append(zipNamePrefix);
                    // The pattern has minute resolution and an unpadded hour, so 9:30 gives _930
                    // and 21:30 gives _2130; a second run in the same minute reuses the name,
                    // hence the delete first.
                    zipFileName.Append(DateTime.Now.ToString("yyyyMMdd_Hmm"));
                    zipFileName.Append(".zip");
                    File.Delete(zipFileName.ToString());
                    // includeBaseDirectory true stores the folder name inside the archive, so
                    // extracting into "." during rollback recreates releaseFolder itself.
                    ZipFile.CreateFromDirectory(releaseFolder, zipFileName.ToString(), CompressionLevel.Optimal, true);
                }
            }
            catch (Exception e) // roll-back to previous version
            {
                Console.WriteLine("Got exception: " + e.Message);
                // by now the error has been logged
                m_isFinished = true;
                // Candidates are the zips in the current directory that carry the prefix, newest
                // write time first.
                var zipList = (from f in new DirectoryInfo(".").GetFiles()
                               where f.Name.EndsWith(".zip") && f.Name.StartsWith(zipNamePrefix)
                               orderby f.LastWriteTime descending
                               select f).ToList();
                if (zipList.Count > 0)
                {
                    FileInfo latestZip = zipList[0];
                    if (Directory.Exists(releaseFolder + "-Broken"))
                    {
                        Directory.Delete(releaseFolder + "-Broken", true);
                    }
                    // The failed folder is kept under a -Broken suffix, replacing any earlier one,
                    // so extraction writes into a path that no longer exists.
                    Directory.Move(releaseFolder, releaseFolder + "-Broken");
                    ZipFile.ExtractToDirectory(latestZip.Name, ".");
                    showMsgAndExitApp("Auto update failed, rollback to previous version.");
                }
                else
                {
                    Console.WriteLine("There is no version to roll-back to, please contact SelmeTix.");
                    showMsgAndExitApp("There is no version to roll-back to, please contact SelmeTix.");
                }
                return;
            }
            // if the update was canceled, we end here
            if (checker.IsCanceled())
            {
                // A canceled run leaves m_isFinished false and neither launches the executable nor
                // calls the listener.
                return;
            }
            // Indicate the program is finished
            update(1f, "Finish");
            m_isFinished = true;

            // Start the executable directly from the GUI otherwise the
            // process it starts will keep the GUI open - in a "busy" state until
            // the process has completed.
            if (File.Exists(executableLocation))
            {
                // The working directory moves to the executable's folder, so the started process
                // inherits it and its relative paths resolve there.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(executableLocation));
                Process.Start(executableLocation, String.Join(" ", m_commandlineArgs.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"")));
                showMsgAndExitApp("");
            }
            else
            {
                showMsgAndExitApp("File not found: " + executableLocation);
            }

        }
    }
}
