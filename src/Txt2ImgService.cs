/*
 * Runs text-to-image jobs one at a time against a local ComfyUI backend. The class launches that
 * backend, keeps it alive and restarts it when a job stalls. Callers queue jobs with AddRequest,
 * and a single background task started by the constructor drains the queue, handing each job to
 * ProcessRequest_Comfy. That method stages input images, posts the workflow to the backend's HTTP
 * endpoint, polls the output folder for a new text file and a new image, and writes the image
 * under its final name. The backend's process ID is kept in a static field and saved in user
 * settings, so a later run can reuse a backend that is still running. Two further methods send
 * prompt-enhancement and image-inference tasks to the Runware web API.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace ComfyBridge
{
    /// <summary>
    /// Each instance checks or launches the backend when it is built and owns its own queue and
    /// consumer task. The backend's process handle and PID are static, so all instances share them.
    /// </summary>
    public class Txt2ImgService
    {
        /// <summary>
        /// True only while ProcessRequest_Comfy is running a job; the finally block resets it even
        /// when the job throws.
        /// </summary>
        private bool _isGenerating;
        static bool ComfyUIStarted = false;
        /// <summary>
        /// Unbounded queue between AddRequest, which any thread may call, and the single consumer
        /// in ProcessRequests, so jobs run in the order they were added.
        /// </summary>
        private readonly BlockingCollection<Txt2ImgRequest> _requestQueue = new BlockingCollection<Txt2ImgRequest>();
        /// <summary>
        /// Cancelled by StopService; its token ends the consumer loop.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Handle of the backend launched by this program; IsProcessRunning trusts it over the
        /// executable-path check.
        /// </summary>
        static private Process comfyUIProcess;
        static private int comfyUIPID;
        EnvironmentParameters ep = new EnvironmentParameters();
        GlobalFunctions gf = new GlobalFunctions();

        private static readonly HttpClient client = new HttpClient();

        public Txt2ImgService()
        {
            // Start the service
            StartComfyUI();
            // The consumer runs on a thread-pool thread for the life of the service. The
            // constructor does not wait for it, but StartComfyUI has already run synchronously
            // before it starts.
            Task.Run(() => ProcessRequests(_cancellationTokenSource.Token));
        }




        private void StartComfyUI()
        {
            // A PID of 0 is the "never started" default from settings. A saved PID lets a backend
            // started by an earlier run of this program be reused instead of launching a second
            // copy; a process that now has that PID counts only if it runs the backend's executable.
            if (Properties.Settings.Default.ComfyUIProcessID == 0 || !IsProcessRunning(Properties.Settings.Default.ComfyUIProcessID))
            {
                // The working directory is ComfyUIPath, so the relative script path in the
                // arguments resolves under that folder.
                string MainPath = ep.GetParameter("ComfyUIPythonPath");
                string arguments = @"-s ComfyUI\main.py --windows-standalone-build --disable-auto-launch";

                comfyUIProcess = new Process();
                comfyUIProcess.StartInfo.FileName = MainPath;
                comfyUIProcess.StartInfo.WorkingDirectory = ep.GetParameter("ComfyUIPath");
                comfyUIProcess.StartInfo.Arguments = arguments;
                // Shell execution with CreateNoWindow false gives the backend its own console
                // window; this program does not read its output.
                comfyUIProcess.StartInfo.UseShellExecute = true;
                comfyUIProcess.StartInfo.CreateNoWindow = false;
                comfyUIProcess.Start();

                // Save writes the user-scoped setting to disk at once, so the PID survives if this
                // program exits before StopComfyUI runs.
                comfyUIPID = comfyUIProcess.Id;
                Properties.Settings.Default.ComfyUIProcessID = comfyUIPID;
                Properties.Settings.Default.Save();
            }
        }

        private void StopComfyUI()
        {
            // If the saved PID is 0 or belongs to a process that is not the backend, nothing is
            // killed and the saved value is left as is; StartComfyUI then launches a new backend
            // anyway.
            int existingPid = Properties.Settings.Default.ComfyUIProcessID;
            if (IsProcessRunning(existingPid))
            {
                KillProcessById(existingPid);
                // Clear the saved PID since we're intentionally stopping
                Properties.Settings.Default.ComfyUIProcessID = 0;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Only enqueues: it returns at once and reports no result or error to the caller.
        /// ProcessRequest_Comfy never reads Width and Height, because the workflow JSON must
        /// already carry every setting. That method also overwrites Positive with the prompt text
        /// the job writes.
        /// </summary>
        public void AddRequest(
            string ComfyUI_JSON,
            string fileID,
            string finalFileName,
            string positive,
            string width,
            string height,
            string reference_image,
            string face_image)
        {
            var request = new Txt2ImgRequest
            {
                ComfyUI_JSON = ComfyUI_JSON,
                FileID = fileID,
                FinalFileName = finalFileName,
                Positive = positive,
                Width = width,
                Height = height,
                ReferenceImage = reference_image,
                FaceImage = face_image
            };
            _requestQueue.Add(request);
        }


        private void ProcessRequests(CancellationToken cancellationToken)
        {
            // GetConsumingEnumerable blocks while the queue is empty. Cancelling the token makes
            // it throw OperationCanceledException, which ends this task; after CompleteAdding it
            // stops once the queue is drained.
            foreach (var request in _requestQueue.GetConsumingEnumerable(cancellationToken))
            {
                // Checked again between jobs, so a cancellation that arrives as an item is handed
                // out skips that item.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // Attempt to process the request
                    ProcessRequest_Comfy(request);
                }
                catch (Exception ex)
                {
                    // A job that still fails after its retries is logged and dropped, so the loop
                    // keeps serving later jobs.
                    Console.WriteLine($"Error processing request: {ex.Message}");
                }
            }
        }


        internal string EnhancePrompt(string OriginalPrompt)
        {
            string uniqueID = Guid.NewGuid().ToString();
            // The body is a two-element JSON array: an authentication object followed by the task
            // object.
            object payload = new object[]
            {
                new {
                    authentication="YOUR_RUNWARE_API_KEY"
                },
                new {
                    taskType="promptEnhance",
                    taskUUID=uniqueID,
                    prompt=OriginalPrompt,
                    promptMaxLength=64,
                    promptVersions=4,
                    includeCost=true
                },
            };


            string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://api.runware.ai/v1");
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // Timeout is in milliseconds, so 18,000,000 ms is 5 hours; it covers both
            // GetRequestStream and GetResponse.
            httpWebRequest.Timeout = 18000000;
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
            }
            // GetResponse throws a WebException on an error status or network failure; this method
            // does not catch it.
            HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                string rawResult = streamReader.ReadToEnd();
                Newtonsoft.Json.Linq.JObject parsedResult = Newtonsoft.Json.Linq.JObject.Parse(rawResult);
                // These casts throw if "data" is empty or the cost is missing; the image fields,
                // absent from a prompt-enhancement reply, read as null. The parsed values are not
                // used, and the method always returns an empty string.
                decimal creditCost = (decimal)parsedResult["data"][0]["cost"];
                string imageURL = (string)parsedResult["data"][0]["imageURL"];
                bool? hasNSFWContent = (bool?)parsedResult["data"][0]["NSFWContent"];

            }
            return "";
        }

        /// <summary>
        /// Sends an image-inference task with the request's prompt and size. Convert.ToInt32 turns
        /// a null Width or Height into 0 and throws FormatException on non-numeric text, before
        /// anything is sent.
        /// </summary>
        internal void ProcessRequest_Runware(Txt2ImgRequest request)
        {
            // Create a unique ID for the task
            string uniqueID = Guid.NewGuid().ToString();
            object payload = new object[]
            {
                new {
                    authentication="YOUR_RUNWARE_API_KEY"
                },
                new {
                    taskType = "imageInference",
                    taskUUID = uniqueID,
                    outputFormat = "URL",
                    outputType = "WEBP",
                    positivePrompt = request.Positive,
                    negativePrompt = "watermark",
                    height = Convert.ToInt32(request.Height),
                    width = Convert.ToInt32(request.Width),
                    model = "runware:101@1",
                    steps = 20,
                    CFGScale = 7,
                    numberResults = 1,
                    includeCost = true
                }
            };
            
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://api.runware.ai/v1");
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = 18000000;
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string rawResult = streamReader.ReadToEnd();
                    Newtonsoft.Json.Linq.JObject parsedResult = Newtonsoft.Json.Linq.JObject.Parse(rawResult);
                    decimal creditCost = (decimal)parsedResult["data"][0]["cost"];
                    string imageURL = (string)parsedResult["data"][0]["imageURL"];
                    // Unlike in EnhancePrompt, this cast is non-nullable, so a reply without
                    // NSFWContent throws; the parsed values stay local to this method.
                    bool hasNSFWContent = (bool)parsedResult["data"][0]["NSFWContent"];
                
            }
        }

        /// <summary>
        /// retries counts reruns after exceptions. The restart path after a stall calls this method
        /// again without the argument, so the count starts over at 0.
        /// </summary>
        private void ProcessRequest_Comfy(Txt2ImgRequest request, int retries = 0)
        {
            // Runs before every job, so a backend that has exited since the last job is relaunched
            // first.
            StartComfyUI();
            _isGenerating = true;
            try
            {
                string outputDir = ep.GetParameter("AIImagePath");
                // Rejects a FinalFileName that resolves outside the output folder. With outputDir
                // C:\out\, "a.png" gives C:\out\a.png and passes, while "..\a.png" gives C:\a.png
                // and fails.
                if (!IsUnderFolder(outputDir, outputDir + request.FinalFileName))
                {
                    Console.WriteLine($"Error processing request: invalid file name {request.FinalFileName}");
                    return;
                }
                // Each non-empty image name must be staged into the backend's input folder first;
                // if the reference image fails, the face image is not tried. These early returns
                // bypass the retry in the catch block.
                if ((!string.IsNullOrEmpty(request.ReferenceImage) && !CopyImageToInputPath(request.ReferenceImage))
                    || (!string.IsNullOrEmpty(request.FaceImage) && !CopyImageToInputPath(request.FaceImage)))
                {
                    Console.WriteLine($"Error processing request: input image not found for {request.FinalFileName}");
                    return;
                }

                // Define the workflow JSON
                string workflowJson = request.ComfyUI_JSON;
                // The workflow text is inserted unescaped, so ComfyUI_JSON must itself be a JSON
                // object; the backend's /prompt endpoint takes the workflow under the prompt key.
                string prompt = "{\"prompt\": " + workflowJson + "}";

                // Taken before the POST, so anything the job writes has a later creation or write
                // time. The polls below match files by that rule alone, so any other file written
                // to the output folder after this moment also matches.
                DateTime startTime = DateTime.Now;
                string comfyPath = ep.GetParameter("ComfyUIOutputPath");

                string base64String = "";
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8188/prompt");
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = 18000000;

                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(prompt);
                }

                // The reply is parsed only as JSON and then discarded. A parse error, or a refused
                // connection while the backend is still starting, lands in the catch block and
                // reruns the job.
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string rawResult = streamReader.ReadToEnd();
                    Newtonsoft.Json.Linq.JObject parsedResult = Newtonsoft.Json.Linq.JObject.Parse(rawResult);

                }

                DirectoryInfo d = new DirectoryInfo(comfyPath);

                // The job is expected to write a text file holding the final prompt before its
                // image; this first poll looks at .txt files only.
                int newFileCount = 0;
                int count = 0;
                string promptString = "";
                // prompt update
                FileInfo[] newFiles = d.GetFiles("*.txt").Where(f => f.CreationTime > startTime || f.LastWriteTime > startTime).ToArray();
                newFileCount = newFiles.Length;
                count = 0;
                // Polls once a second. After more than 900 empty polls, about 15 minutes, the
                // backend is killed, relaunched and given 10 seconds, and the same request is run
                // again from the start.
                while (newFileCount == 0)
                {
                    newFiles = d.GetFiles("*.txt").Where(f => f.CreationTime > startTime || f.LastWriteTime > startTime).ToArray();
                    newFileCount = newFiles.Length;
                    count++;
                    if (count > 900)
                    {
                        StopComfyUI();
                        Thread.Sleep(1000);
                        StartComfyUI();
                        Thread.Sleep(10000);
                        ProcessRequest_Comfy(request);
                        return;
                    }
                    if (newFileCount == 0)
                    {
                        Console.WriteLine($"{DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")}: Waiting for completion in Txt2Img");
                        Thread.Sleep(1000);
                    }
                }
                // If several new text files match, the first one GetFiles returned is used. Its
                // content replaces request.Positive, and the file is deleted so no later poll sees
                // it.
                promptString = System.IO.File.ReadAllText(newFiles[0].FullName);
                request.Positive = promptString;
                System.IO.File.Delete(newFiles[0].FullName);

                // image update
                newFiles = d.GetFiles("*.png").Concat(d.GetFiles("*.webp")).Where(f => f.CreationTime > startTime || f.LastWriteTime > startTime).ToArray();
                // Both .png and .webp results are accepted, under the same timestamp rule and the
                // same 900-poll restart as the text-file wait.
                newFileCount = newFiles.Length;
                count = 0;
                while (newFileCount == 0)
                {
                    newFiles = d.GetFiles("*.png").Concat(d.GetFiles("*.webp")).Where(f => f.CreationTime > startTime || f.LastWriteTime > startTime).ToArray();
                    newFileCount = newFiles.Length;
                    count++;
                    if (count > 900)
                    {
                        StopComfyUI();
                        Thread.Sleep(1000);
                        StartComfyUI();
                        Thread.Sleep(10000);
                        ProcessRequest_Comfy(request);
                        return;
                    }
                    if (newFileCount == 0)
                    {
                        Console.WriteLine($"{DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")}: Waiting for completion in Txt2Img");
                        Thread.Sleep(1000);
                    }
                }
                var fileFound = newFiles[0].FullName;
                // An empty string from gf.FileToBase64 counts as a failed read and is retried
                // every second with no limit.
                while (base64String == "")
                {
                    base64String = gf.FileToBase64(fileFound);
                    if (base64String == "")
                    {
                        Console.WriteLine($"{DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")}: Failed to read image in Txt2Img");
                        Thread.Sleep(1000);
                    }
                }

                // The path is built by plain concatenation, the same string that passed the
                // IsUnderFolder check above, so AIImagePath must end with a separator: C:\out plus
                // a.png would give C:\outa.png.
                string fileName = outputDir + request.FinalFileName;
                gf.Base64ToFile(base64String, fileName);

                // The backend's copy is deleted once the image is saved under its final name.
                System.IO.File.Delete(newFiles[0].FullName);

                // cleanup input files for image to image and face to image
                string inputDir = ep.GetParameter("ComfyUIInputPath") + "\\";
                // An empty or null image name leaves just the folder path, and File.Exists returns
                // false for a directory, so nothing is deleted.
                if (IsUnderFolder(inputDir, inputDir + request.ReferenceImage) && System.IO.File.Exists(inputDir + request.ReferenceImage))
                {
                    System.IO.File.Delete(inputDir + request.ReferenceImage);
                }
                if (IsUnderFolder(inputDir, inputDir + request.FaceImage) && System.IO.File.Exists(inputDir + request.FaceImage))
                {
                    System.IO.File.Delete(inputDir + request.FaceImage);
                }
            }
            catch
            {
                // Any exception, including a failed POST while the backend is still starting,
                // reruns the whole job a second later, up to 60 times; then the job fails.
                if (retries >= 60)
                    throw;
                // Each retry calls this method again, adding a stack frame, so one job can nest up
                // to 61 calls.
                Thread.Sleep(1000);
                ProcessRequest_Comfy(request, retries + 1);
            }
            finally
            {
                _isGenerating = false;
            }
        }


        /// <summary>
        /// Cancelling first stops the consumer at once, so jobs still queued are not run.
        /// CompleteAdding makes later AddRequest calls throw InvalidOperationException. The backend
        /// process is left running.
        /// </summary>
        public void StopService()
        {
            _cancellationTokenSource.Cancel();
            _requestQueue.CompleteAdding();
        }

        /// <summary>
        /// Looks in six subfolders of FilesPath in the listed order and copies the first match,
        /// overwriting any file of the same name. Otherwise it appends the name to FileServerURL
        /// and downloads it. Returns false only when the download fails or its target would leave
        /// the input folder.
        /// </summary>
        private bool CopyImageToInputPath(string FileName)
        {
            string destinationDir = ep.GetParameter("ComfyUIInputPath");
            string filesDir = ep.GetParameter("FilesPath");
            string[] checkPaths = new string[]
            {
                Path.Combine(filesDir, "AI Images", FileName),
                Path.Combine(filesDir, "Face Images", FileName),
                Path.Combine(filesDir, "Files", FileName),
                Path.Combine(filesDir, "Images", FileName),
                Path.Combine(filesDir, "Screenshots", FileName),
                Path.Combine(filesDir, "Videos", FileName)
            };

            // First, check local directories
            foreach (var p in checkPaths)
            {
                // A candidate that resolves outside FilesPath is skipped rather than copied.
                if (IsUnderFolder(filesDir, p) && File.Exists(p))
                {
                    FileInfo fInfo = new FileInfo(p);
                    string DestinationPath = destinationDir + fInfo.Name;
                    fInfo.CopyTo(DestinationPath, true);
                    return true;
                }
            }

            // If not found locally, try download from the file server
            string fileUpUrl = ep.GetParameter("FileServerURL") + FileName;

            // WebClient.DownloadFile throws on an HTTP error status or network failure; the catch
            // below turns that into false.
            using (var client = new WebClient())
            {
                try
                {
                    string DestinationPath = Path.Combine(destinationDir, FileName);
                    if (!IsUnderFolder(destinationDir, DestinationPath))
                    {
                        Console.WriteLine("An error occurred: invalid file name " + FileName);
                        return false;
                    }
                    client.DownloadFile(fileUpUrl, DestinationPath);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: " + ex.Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// Compares full paths as strings, ignoring case; an empty baseDir stands for the current
        /// directory. Any exception from GetFullPath, such as one for a null path or invalid
        /// characters, gives false.
        /// </summary>
        private static bool IsUnderFolder(string baseDir, string path)
        {
            try
            {
                string root = string.IsNullOrEmpty(baseDir)
                    ? Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar
                    : Path.GetFullPath(baseDir);
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Narrows processes by name first, so C:\py\python.exe gives the name python. It then
        /// returns the PID of the one whose main module is exactly that path, or 0 when none
        /// matches or none can be inspected.
        /// </summary>
        private int IsExecutableRunning(string executablePath)
        {
            string procName = Path.GetFileNameWithoutExtension(executablePath);
            Process[] processes = Process.GetProcessesByName(procName);

            foreach (Process process in processes)
            {
                try
                {
                    string fileName = process.MainModule?.FileName;
                    if (string.Equals(fileName, executablePath, StringComparison.OrdinalIgnoreCase))
                        return process.Id;
                }
                catch
                {
                    // Ignore if can't access
                }
            }

            return 0; // Default to 0 if not running
        }

        bool IsProcessRunning(int processId)
        {
            if (processId == 0) // 0 means no process ID saved
                return false;

            try
            {
                // The backend started here counts while it runs, even before its module can be
                // read; another process only while it runs the backend's executable, so a PID
                // reused by another program does not.
                if (comfyUIProcess != null && comfyUIProcess.Id == processId)
                    return !comfyUIProcess.HasExited;
                // GetProcessById throws if no process has that ID, and reading MainModule can
                // throw for a process this program cannot open; both end in the catch and count as
                // not running.
                using (Process process = Process.GetProcessById(processId))
                {
                    return !process.HasExited && string.Equals(process.MainModule?.FileName, ep.GetParameter("ComfyUIPythonPath"), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Process not found, or access denied to it or its module
                return false;
            }
        }

        /// <summary>
        /// Kill ends only that process, not ones it started. WaitForExit has no timeout, so this
        /// blocks until the process is gone; any failure is swallowed.
        /// </summary>
        private void KillProcessById(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    process.Kill();
                    // Wait a bit to ensure it's gone
                    process.WaitForExit();
                }
            }
            catch
            {
                // Process might not exist or we don't have permission
            }
        }
    }
}
