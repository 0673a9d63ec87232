/*
 * Runs the updater from start to end in a scratch folder, one test per scenario. The constructor
 * recreates the folder and writes a shell script that records its arguments, so a test can tell
 * whether the player was started. Serve builds a manifest with MD5 digests and answers HTTP
 * requests from m_served on a thread of its own, logging each path. RunUpdater builds the worker
 * and window, captures the final message and the window state, and waits for the window to close.
 * The tests then check the requested paths, the installed files, update.log, the zip backups and
 * the args file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorbeTra.Tests
{
    // Each test starts the updater in an empty install folder, against an HTTP server on 127.0.0.1
    // that the test fills; the settings (server, SkipOfflineCheck=yes, player) are in App.config.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Deleted and recreated for each test, so no state carries over from one test to the next.
        /// </summary>
        private const string Root = "/tmp/TorbeTra.Tests";
        private const string Player = Root + "/Player.sh";
        private const string PlayerArgs = Root + "/args.txt";
        private const string Manifest = "app_release/manifest_release.xml";
        private readonly string m_install = Path.Combine(Root, "install");
        /// <summary>
        /// Maps a request path, without its leading slash, to the body served for it; a test may
        /// change or remove entries after Serve to make a file differ from its digest or to answer
        /// 404.
        /// </summary>
        private readonly Dictionary<string, string> m_served = new Dictionary<string, string>();
        /// <summary>
        /// Filled on the server thread and read by the test, so it has to be a concurrent
        /// collection.
        /// </summary>
        private readonly ConcurrentQueue<string> m_requests = new ConcurrentQueue<string>();
        private HttpListener m_listener;
        /// <summary>
        /// Runs on the server thread before a file (not the manifest) is answered, which lets a
        /// test act in the middle of the downloads.
        /// </summary>
        private Action m_onFileRequest;
        private Form1 m_form;
        /// <summary>
        /// Recorded in FormClosing, while the window and its controls still exist.
        /// </summary>
        private string m_closingTitle;
        private int m_closingProgress;

        public UpdaterTests()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(m_install);
            // The current directory is process-wide, so relative paths such as "Release" in the
            // tests resolve inside the install folder.
            Directory.SetCurrentDirectory(m_install);
            File.WriteAllText(Player, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.txt\n");
            // File.WriteAllText gives no execute bit, so the script could not be run without this.
            Process.Start("chmod", "+x " + Player).WaitForExit();
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the server thread through
            // its catch; tests that never call Serve leave the listener null.
            if (m_listener != null)
            {
                m_listener.Close();
            }
        }

        // Serves a manifest that lists the paths, and each path with the content "content of <path>"
        private void Serve(params string[] paths)
        {
            StringBuilder xml = new StringBuilder("<project_files>");
            foreach (string path in paths)
            {
                m_served[path] = "content of " + path;
                // BitConverter.ToString gives uppercase pairs joined by dashes, such as
                // "9E-10-7D..."; the next line removes the dashes and lowercases them into the
                // 32-character hex form.
                string md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(m_served[path])));
                // The size is the string length, which equals the byte count here because the
                // served contents are ASCII.
                xml.AppendFormat("<file path=\"{0}\" size=\"{1}\" md5=\"{2}\" />", path, m_served[path].Length, md5.Replace("-", "").ToLower());
            }
            m_served[Manifest] = xml.Append("</project_files>").ToString();
            m_listener = new HttpListener();
            // A fixed port, so only one listener can be open at a time.
            m_listener.Prefixes.Add("http://127.0.0.1:18765/");
            m_listener.Start();
            Thread server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = m_listener.GetContext();
                        string path = context.Request.Url.AbsolutePath.TrimStart('/');
                        m_requests.Enqueue(path);
                        // Manifest requests never run the hook, so it fires on the first file
                        // download only.
                        if (path != Manifest && m_onFileRequest != null)
                        {
                            m_onFileRequest();
                        }
                        string content;
                        if (m_served.TryGetValue(path, out content))
                        {
                            byte[] body = Encoding.UTF8.GetBytes(content);
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            // Paths missing from m_served, including ones a test removed, are
                            // answered with 404.
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                }
                catch (Exception) // the listener was closed
                {
                }
            });
            server.IsBackground = true;
            server.Start();
        }

        // Starts the updater as Program.Main does and answers the message it closed with
        private string RunUpdater()
        {
            // Stays null when the window closes without the worker calling its exit callback, as
            // when the user closes it.
            string message = null;
            AutoUpdateWorker worker = new AutoUpdateWorker();
            worker.SetCommandLineArgs(new[] { "my script.txt" });
            m_form = new Form1(worker);
            AutoUpdateWorker.ShowMessageAndExitApplication exit = worker.showMsgAndExitApp;
            // Wraps the window's own exit handler: it records the message and passes an empty one,
            // so no message box blocks the test and the window still closes.
            worker.showMsgAndExitApp = msg => { message = msg; exit(""); };
            m_form.FormClosing += (sender, e) =>
            {
                m_closingTitle = m_form.Text;
                // Single also checks that the window has exactly one progress bar.
                m_closingProgress = m_form.Controls.OfType<ProgressBar>().Single().Value;
            };
            // A window of its own thread for each start, as each start is a process of its own;
            // one that does not close fails the test instead of holding the run
            Thread ui = new Thread(() => Application.Run(m_form));
            ui.IsBackground = true;
            ui.Start();
            // A window that stays open past 30 seconds fails here; the background thread does not
            // hold the run.
            Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "the window did not close");
            return message;
        }

        private string Installed(string path)
        {
            return File.ReadAllText(Path.Combine(m_install, path));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times every 100 ms, about 10 seconds in all, then gives the
            // condition one final check.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is private and static, so it is reached through reflection and called with
                // an empty argument array.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Equal("Please enter a script path", output.ToString().Trim());
        }

        [Fact]
        public void UpdateDownloadsIntoReleaseFolderBacksUpAndStartsPlayer()
        {
            Serve("app_release/release/a.txt", "app_release/release/sub/b.txt", "app_release/netspeed/n.cfg");

            Assert.Equal("", RunUpdater());

            // The title gains the branch name once the update runs.
            Assert.Equal("SelmeTix Updater - Release branch", m_closingTitle);
            Assert.Equal(100, m_closingProgress);
            Assert.Equal("content of app_release/release/a.txt", Installed("Release/a.txt"));
            Assert.Equal("content of app_release/release/sub/b.txt", Installed("Release/sub/b.txt"));
            Assert.Equal("content of app_release/netspeed/n.cfg", Installed("Release/netspeed/n.cfg"));
            // The manifest is kept in the install folder under its own file name.
            Assert.Equal(m_served[Manifest], Installed("manifest_release.xml"));
            Assert.Contains("Completed app_release/release/sub/b.txt", Installed("Release/update.log"));
            // Single requires exactly one backup archive to have been made.
            string zip = Directory.GetFiles(m_install, "Release_*.zip").Single();
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                Assert.Contains("Release/sub/b.txt", archive.Entries.Select(entry => entry.FullName));
            }
            Assert.True(WaitFor(() => File.Exists(PlayerArgs)));
            // The script prints each argument on its own line, so a single trimmed line shows that
            // the path with a space arrived as one argument.
            Assert.Equal("my script.txt", File.ReadAllText(PlayerArgs).Trim());
        }

        [Fact]
        public void OnlyChangedOrMissingFilesAreFetchedAndBackedUp()
        {
            Serve("app_release/release/same.txt", "app_release/release/changed.txt", "app_release/release/missing.txt");
            Directory.CreateDirectory("Release");
            File.WriteAllText("Release/same.txt", "content of app_release/release/same.txt");
            File.WriteAllText("Release/changed.txt", "old content");

            Assert.Equal("", RunUpdater());
            // The file that already matches its digest is never requested; the paths are sorted so
            // that the check does not depend on the order of arrival.
            Assert.Equal(new[] { Manifest, "app_release/release/changed.txt", "app_release/release/missing.txt" },
                         m_requests.OrderBy(path => path));
            Assert.Equal("content of app_release/release/changed.txt", Installed("Release/changed.txt"));

            // A second start finds everything up to date: nothing fetched, no new backup
            File.Delete(Directory.GetFiles(m_install, "*.zip").Single());
            Directory.SetCurrentDirectory(m_install);
            while (m_requests.TryDequeue(out _))
            {
            }
            Assert.Equal("", RunUpdater());
            Assert.Equal(new[] { Manifest }, m_requests);
            Assert.Empty(Directory.GetFiles(m_install, "*.zip"));
        }

        [Fact]
        public void PathOutsideInstallFolderFailsWithoutBackupToRollBackTo()
        {
            // A path that climbs out of the install folder must be refused and logged, and nothing
            // may be written at the place it points to.
            Serve("app_release/../../evil.txt");

            // With no earlier backup zip there is nothing to restore, which gives this message.
            Assert.Equal("There is no version to roll-back to, please contact SelmeTix.", RunUpdater());
            Assert.Contains("Invalid file path app_release/../../evil.txt", Installed("Release/update.log"));
            Assert.False(File.Exists(Root + "/evil.txt"));
            Assert.False(File.Exists(PlayerArgs));
        }

        [Fact]
        public void FileNotMatchingManifestDigestFailsUpdate()
        {
            Serve("app_release/release/a.txt");
            // The served body no longer matches the size and digest written into the manifest.
            m_served["app_release/release/a.txt"] = "changed after the manifest was made";

            Assert.Equal("There is no version to roll-back to, please contact SelmeTix.", RunUpdater());
            Assert.Contains("Unable to download file app_release/release/a.txt", Installed("Release/update.log"));
            Assert.False(File.Exists(PlayerArgs));
        }

        [Fact]
        public void UnreadableManifestFailsUpdateAndClosesLog()
        {
            Serve();
            // A file entry with no size and an empty md5.
            m_served[Manifest] = "<project_files><file path=\"app_release/release/a.txt\" md5=\"\" /></project_files>";

            Assert.Equal("There is no version to roll-back to, please contact SelmeTix.", RunUpdater());
            // the entry without a size is logged, and the log closed, as the update has ended
            Assert.NotEqual("", Installed("Release/update.log"));
        }

        [Fact]
        public void FailedUpdateRollsBackToLatestBackup()
        {
            Serve("app_release/release/new.txt");
            // The manifest still lists the file, but the server answers it with 404.
            m_served.Remove("app_release/release/new.txt");
            Directory.CreateDirectory("Release");
            File.WriteAllText("Release/old.txt", "backed up");
            // Including the base folder puts the entries under "Release/", so extracting the
            // archive restores that folder.
            ZipFile.CreateFromDirectory("Release", "Release_backup.zip", CompressionLevel.Optimal, true);
            File.WriteAllText("Release/old.txt", "broken");

            Assert.Equal("Auto update failed, rollback to previous version.", RunUpdater());
            Assert.Equal("backed up", Installed("Release/old.txt"));
            // The failed folder is kept beside the restored one under the name Release-Broken.
            Assert.Equal("broken", Installed("Release-Broken/old.txt"));
            Assert.False(File.Exists(PlayerArgs));
        }

        [Fact]
        public void MissingPlayerIsReported()
        {
            // The player script is removed after the constructor has written it, so the updater
            // cannot find it.
            File.Delete(Player);
            Serve();

            Assert.Equal("File not found: " + Player, RunUpdater());
        }

        [Fact]
        public void OfflineStartsPlayerAsItIs()
        {
            // No server is started, so nothing answers on the port.
            Assert.Equal("", RunUpdater());
            Assert.True(WaitFor(() => File.Exists(PlayerArgs)));
            Assert.Equal("my script.txt", File.ReadAllText(PlayerArgs).Trim());
        }

        [Fact]
        public void ManifestNotServedIsReported()
        {
            Serve();
            // The manifest itself is answered with 404.
            m_served.Remove(Manifest);

            Assert.Equal("Could not download " + Manifest, RunUpdater());
        }

        [Fact]
        public void ClosingWindowStopsDownloadsWithoutStartingPlayer()
        {
            string[] files = Enumerable.Range(1, 6).Select(i => "app_release/release/" + i + ".txt").ToArray();
            Serve(files);
            // The first file request closes the window and is answered a second later
            m_onFileRequest = () =>
            {
                // Cleared first, so only the first file request closes the window.
                m_onFileRequest = null;
                // BeginInvoke, because this runs on the server thread and must not wait for the UI
                // thread while the request is held open.
                m_form.BeginInvoke(new MethodInvoker(m_form.Close));
                Thread.Sleep(1000);
            };

            // Null, because closing the window by hand never reaches the wrapped exit callback.
            Assert.Null(RunUpdater());
            // The threads end after the files they had already taken and the log is closed; the partial update is not backed up
            Assert.True(WaitFor(() => new FileInfo(Path.Combine(m_install, "Release/update.log")).Length > 0));
            // A further wait, so that a backup written late would still show up.
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFiles(m_install, "*.zip"));
            // The downloads stopped before all six files were requested.
            Assert.True(m_requests.Count(path => path != Manifest) < files.Length);
            Assert.False(File.Exists(PlayerArgs));
        }
    }
}
