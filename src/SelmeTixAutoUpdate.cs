/*
 * Holds the entry point and the download machinery. Main refuses to start without arguments, then
 * passes them to an AutoUpdateWorker and runs the form. Checker.run parses the manifest on the
 * calling thread and queues each file that is missing or has a different MD5, while three worker
 * threads drain the shared queue with their own Downloader. One semaphore guards the queue and
 * error flag, and another guards the log and console. run marks the end of parsing with done,
 * joins the workers, closes the log and throws if any step set error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Windows.Forms;

namespace TorbeTra
{
    class Program
    {

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The arguments are later passed, quoted, to the launched executable.
            if ( args.Length == 0 )
            {
                Console.WriteLine("Please enter a script path");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AutoUpdateWorker worker = new AutoUpdateWorker();
            worker.SetCommandLineArgs(args);
            Application.Run(new Form1(worker));
        }


    }

    class Checker
    {
        private string xmlData;
        /// <summary>
        /// Each entry is (server path, local path, expected MD5 hex); run enqueues and workers
        /// dequeue, both under threadSem.
        /// </summary>
        private Queue<Tuple<string, string, string>> filesToDownload;
        /// <summary>
        /// Workers keep polling until this is set and the queue is empty.
        /// </summary>
        private bool done;
        /// <summary>
        /// Set by any failure; workers stop taking files once they see it under threadSem, and run
        /// turns it into an exception.
        /// </summary>
        private bool error;
        /// <summary>
        /// Workers check this at the top of each pass and leave queued files unfetched, while run
        /// still finishes parsing.
        /// </summary>
        private bool forceCancel;
        private Thread[] downloadThreads;
        private Semaphore threadSem;
        private StreamWriter logFile;
        private Semaphore logSem;
        public string branchName;
        private string lowerBranchName;
        private float progress;
        /// <summary>
        /// Grows while workers are already downloading, so early progress values use a partial
        /// total.
        /// </summary>
        private int totalFileCount;
        private string baseAddress;
        public AutoUpdateWorker.UpdateProgressDelegate update { get; set; }

        public Checker(string branchName, byte[] xmlData, string baseAddress)
        {
            // Validation done by this point
            this.xmlData = Encoding.UTF8.GetString(xmlData);
            done = false;
            error = false;
            downloadThreads = new Thread[3];
            filesToDownload = new Queue<Tuple<string, string, string>>();
            threadSem = new Semaphore(1, 1);
            if (!Directory.Exists(branchName))
            {
                Directory.CreateDirectory(branchName);
            }
            // The log lives in the branch folder created above, and a new StreamWriter overwrites
            // any earlier log.
            logFile = new StreamWriter(Path.Combine(branchName, "update.log"));
            logSem = new Semaphore(1, 1);
            // A no-op default lets progress be reported when nobody subscribes; callers add to it
            // with +=.
            update = (float progress, String msg) => { };
            this.branchName = branchName;
            this.lowerBranchName = branchName.ToLower();
            this.baseAddress = baseAddress;
        }

        private void downloadThread()
        {
            Downloader downloader = new Downloader();
            downloader.setBaseAddress(baseAddress);
            // Each pass ends with a 50 ms sleep, so idle workers poll rather than block while run
            // is still queuing files.
            while (!done || filesToDownload.Count > 0)
            {
                if (forceCancel)
                {
                    break;
                }
                try
                {
                    // threadSem covers only the error check and dequeue; it is released before the
                    // download so the three workers fetch in parallel.
                    threadSem.WaitOne();
                    if (error)
                    {
                        threadSem.Release();
                        break;
                    }
                    if (filesToDownload.Count > 0)
                    {
                        var file = filesToDownload.Dequeue();
                        var pathInDownloader = file.Item1;
                        var localpath = file.Item2;
                        threadSem.Release();
                        if (pathInDownloader != null)
                        {
                            logSem.WaitOne();
                            Console.WriteLine("Downloading " + pathInDownloader);
                            logFile.WriteLine("Downloading " + pathInDownloader);
                            update(progress, "Downloading " + pathInDownloader);
                            logSem.Release();
                            var task = downloader.DownloadFile(pathInDownloader, localpath);
                            task.Wait();
                            // A file counts only when the request succeeded and the written file's
                            // MD5 matches the manifest; otherwise the throw is caught below, sets
                            // error, and every worker stops at its next check.
                            if (task.Result && HasDigest(localpath, file.Item3))
                            {
                                Console.WriteLine("File=" + localpath);
                            }
                            else
                            {
                                logSem.WaitOne();
                                Console.WriteLine("Unable to download file " + pathInDownloader);
                                logFile.WriteLine("Unable to download file " + pathInDownloader);
                                logSem.Release();
                                throw new Exception("Unable to download file");
                            }
                            logSem.WaitOne();
                            Console.WriteLine("Completed " + pathInDownloader);
                            logFile.WriteLine("Completed " + pathInDownloader);
                            // Progress counts files still queued rather than finished downloads:
                            // with 10 queued and 4 still waiting, it becomes 1 - 4/10 = 0.6.
                            progress = 1f - (float)filesToDownload.Count / totalFileCount;
                            logSem.Release();

                        }
                    }
                    else
                    {
                        threadSem.Release();
                    }

                }
                catch (Exception e)
                {
                    logSem.WaitOne();
                    Console.WriteLine(e.Message);
                    logFile.WriteLine(e.Message);
                    logSem.Release();
                    threadSem.WaitOne();
                    error = true;
                    threadSem.Release();
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Both paths resolve against the current directory and are compared by case-insensitive
        /// prefix; the separator appended to root keeps a sibling such as C:\app2 from matching
        /// root C:\app.
        /// </summary>
        static private bool IsInsideFolder(string path, string baseFolder)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ToHex yields lowercase hex and == is ordinal, so only a lowercase digest in the manifest
        /// can match.
        /// </summary>
        static private bool HasDigest(string path, string digest)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    return ToHex(md5.ComputeHash(stream)) == digest;
                }
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte: bytes 0x0A, 0xFF give "0aff".
        /// </summary>
        static private String ToHex(byte[] bytes)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString("x2"));

            return result.ToString();
        }


        /// <summary>
        /// Workers start before parsing so downloads overlap with reading the manifest; the result
        /// is true when at least one file was queued.
        /// </summary>
        public bool run()
        {
            for (int i = 0; i < downloadThreads.Length; i++)
            {
                downloadThreads[i] = new Thread(new ThreadStart(downloadThread));
                downloadThreads[i].Start();
            }
            string path = "";
            string project = "";
            string digest = "";
            bool hasFiles = false;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xmlData)))
                {
                    // ReadToFollowing("file") does not stop at the end of project_files, so file
                    // elements later in the document are read as well.
                    if (reader.ReadToFollowing("project_files"))
                    {
                        while (reader.ReadToFollowing("file"))
                        {
                            project = reader.GetAttribute("path");
                            // A missing or malformed size throws and fails the run through the
                            // catch below.
                            Int64 size = Int64.Parse(reader.GetAttribute("size"));
                            digest = reader.GetAttribute("md5");

                            // With branch Release, app_release/release/bin/a.dll becomes
                            // Release/bin/a.dll and app_release/netspeed/x becomes
                            // Release/netspeed/x; other paths keep their form, and slashes then
                            // become the platform separator.
                            path = project.Replace("app_" + lowerBranchName + "/" + lowerBranchName + "/",
                                                   branchName + "/");
                            path = path.Replace("app_" + lowerBranchName + "/netspeed/", branchName + "/netspeed/");
                            path = path.Replace('/', Path.DirectorySeparatorChar);
                            // A path resolving outside the current directory, such as one with ..
                            // segments, stops parsing and fails the run.
                            if (!IsInsideFolder(path, "."))
                            {
                                logSem.WaitOne();
                                Console.WriteLine("Invalid file path " + project);
                                logFile.WriteLine("Invalid file path " + project);
                                logSem.Release();
                                threadSem.WaitOne();
                                error = true;
                                threadSem.Release();
                                break;
                            }
                            // A path with no separator makes LastIndexOf return -1 and Substring
                            // throw, which the catch turns into an error.
                            string PathWithoutFilename = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
                            if (Directory.Exists(PathWithoutFilename))
                            {
                                // A file is skipped only when its folder and file exist and its
                                // MD5 matches; otherwise it is queued, with a missing folder
                                // created so the download can write into it.
                                if (File.Exists(path))
                                {
                                    using (var md5 = MD5.Create())
                                    {
                                        using (var stream = File.OpenRead(path))
                                        {
                                            string hash = ToHex(md5.ComputeHash(stream));
                                            if (digest == hash)
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Directory.CreateDirectory(PathWithoutFilename);
                            }
                            threadSem.WaitOne();
                            filesToDownload.Enqueue(new Tuple<string, string, string>(project, path, digest));
                            totalFileCount++;
                            hasFiles = true;
                            threadSem.Release();
                        }
                    }
                }
            }
            catch (Exception e) // a manifest that can't be read ends the update like a failed download
            {
                logSem.WaitOne();
                Console.WriteLine(e.Message);
                logFile.WriteLine(e.Message);
                logSem.Release();
                threadSem.WaitOne();
                error = true;
                threadSem.Release();
            }
            // Set even after a parse error so waiting workers can leave their loop.
            done = true;
            for (int i = 0; i < downloadThreads.Length; i++)
            {
                // Joining every worker first ensures no worker is still writing when the log is
                // closed and error is read.
                downloadThreads[i].Join();
            }
            logFile.Close();
            if (error)
            {
                throw new Exception("There was a problem during the update");
            }
            return hasFiles;
        }

        public void StopAllThreads()
        {
            // Only signals; a download already in progress finishes before its worker sees the
            // flag.
            forceCancel = true;
        }

        public bool IsCanceled()
        {
            return forceCancel;
        }
    }


    class Downloader
    {
        /// <summary>
        /// Each worker thread and the manifest request create their own Downloader, so each
        /// HttpClient serves one caller.
        /// </summary>
        private HttpClient client;

        public Downloader()
        {
            client = new HttpClient();

        }
        /// <summary>
        /// Later relative names resolve against this base, and every request, including file
        /// downloads, sends Accept: application/json.
        /// </summary>
        public bool setBaseAddress(string baseName)
        {
            client.BaseAddress = new Uri(baseName);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add( new MediaTypeWithQualityHeaderValue("application/json"));
            return true;
        }

        /// <summary>
        /// Holds the last successful response body; on a non-success status it keeps its previous
        /// value, null for a new Downloader.
        /// </summary>
        private byte[] data;
        public byte[] getWebObject(String objectName)
        {
            // Wait blocks the caller, and a transport failure surfaces from it as an
            // AggregateException.
            performWebRequest(objectName).Wait();
            return data;
        }


        private async Task performWebRequest(String objectName)
        {
            HttpResponseMessage response = await client.GetAsync(objectName);
            if (response.IsSuccessStatusCode)
            {
                data = await response.Content.ReadAsByteArrayAsync();
            }
       
        }

        /// <summary>
        /// A non-success status returns false without touching the local file; on success the file
        /// is created or truncated and the body streamed into it.
        /// </summary>
        public async Task<bool> DownloadFile(String url, String localfile)
        {
            HttpResponseMessage response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                using (var responseStream = await response.Content.ReadAsStreamAsync())
                {
                    using (var fileStream = File.Create(localfile))
                    {
                        await responseStream.CopyToAsync(fileStream);
                    }
                }
                return true;
            }
            return false;
        }
    }
}
