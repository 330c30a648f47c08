/*
 * Runs the service end to end against a Python stub backend and a local Python HTTP file server,
 * all inside a fresh temporary tree. The constructor builds that tree, starts the file server on a
 * free port and points every environment variable the service reads into the tree. Each test
 * queues requests through Generate, then polls with WaitFor for files to appear in AIImagePath.
 * The order of queued requests matters: a later request that succeeds shows that an earlier,
 * failing one was passed over. Dispose stops the service and every process before deleting the
 * tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ComfyBridge.Properties;
using Xunit;

namespace ComfyBridge.Tests
{
    // The service launches stubs/comfyui.py itself; the environment, port 8188 and the saved
    // backend PID are shared, so the tests of this one class run one after another.
    public class Txt2ImgServiceTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "comfybridge-" + Guid.NewGuid().ToString("N"));
        private readonly string images;
        private readonly string input;
        private readonly string output;
        private readonly Process fileServer;
        private readonly Txt2ImgService service;

        public Txt2ImgServiceTests()
        {
            // Images and input end with a separator because names are appended to them directly,
            // as in images + "second.png"; output is only listed, so it needs none.
            images = Path.Combine(root, "images") + Path.DirectorySeparatorChar;
            input = Path.Combine(root, "comfy", "input") + Path.DirectorySeparatorChar;
            output = Path.Combine(root, "comfy", "output");
            Directory.CreateDirectory(images);
            Directory.CreateDirectory(input);
            Directory.CreateDirectory(output);
            // Reference images are looked up in FilesPath/Images, where the reference test places
            // ref.png.
            Directory.CreateDirectory(Path.Combine(root, "files", "Images"));
            // The server root is "server", so files here are served under FileServerURL's
            // /api/files/ path.
            Directory.CreateDirectory(Path.Combine(root, "server", "api", "files"));

            // Binding to port 0 lets the OS pick a free port, which is read back and released for
            // python's http.server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            fileServer = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Path.Combine(root, "server")}\"") { UseShellExecute = false });
            // Blocks until a TCP connect succeeds, so the file server is listening before any
            // request can fetch from it.
            WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });

            // The backend is Python running ComfyUI\main.py, which Mono passes on as ComfyUImain.py.
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "comfyui.py"));
            File.Copy(stub, Path.Combine(root, "comfy", "ComfyUImain.py"));
            // Reuses the python3 interpreter found for the file server as the backend's Python.
            Environment.SetEnvironmentVariable("ComfyUIPythonPath", fileServer.MainModule.FileName);
            Environment.SetEnvironmentVariable("ComfyUIPath", Path.Combine(root, "comfy"));
            Environment.SetEnvironmentVariable("ComfyUIOutputPath", output);
            Environment.SetEnvironmentVariable("ComfyUIInputPath", input);
            Environment.SetEnvironmentVariable("AIImagePath", images);
            Environment.SetEnvironmentVariable("FilesPath", Path.Combine(root, "files"));
            Environment.SetEnvironmentVariable("FileServerURL", $"http://127.0.0.1:{port}/api/files/");
            service = new Txt2ImgService();
        }

        /// <summary>
        /// Processes are stopped and waited for before the tree is deleted, so none of them still
        /// holds files in it.
        /// </summary>
        public void Dispose()
        {
            service.StopService();
            KillBackend();
            fileServer.Kill();
            fileServer.WaitForExit();
            Directory.Delete(root, true);
        }

        private static void KillBackend()
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has the saved ID.
                using (Process backend = Process.GetProcessById(Settings.Default.ComfyUIProcessID))
                {
                    backend.Kill();
                    backend.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // The backend is already gone.
            }
            // Persists a zero PID once the backend is gone.
            Settings.Default.ComfyUIProcessID = 0;
            Settings.Default.Save();
        }

        /// <summary>
        /// Builds a minimal API-format workflow with a prompt node, an empty latent of the given
        /// size and a save node. For example, Workflow(64, 32) asks for a 64×32 image, which the
        /// first test reads back. loadImages is inserted verbatim, so each entry must end in ", "
        /// as LoadImage's output does.
        /// </summary>
        private static string Workflow(int width, int height, string loadImages = "")
        {
            return "{\"6\": {\"class_type\": \"CLIPTextEncode\", \"inputs\": {\"text\": \"a red fox\"}}, "
                + $"\"5\": {{\"class_type\": \"EmptyLatentImage\", \"inputs\": {{\"width\": {width}, \"height\": {height}}}}}, "
                + loadImages + "\"9\": {\"class_type\": \"SaveImage\", \"inputs\": {\"filename_prefix\": \"ComfyUI\"}}}";
        }

        private static string LoadImage(string key, string image)
        {
            return $"\"{key}\": {{\"class_type\": \"LoadImage\", \"inputs\": {{\"image\": \"{image}\"}}}}, ";
        }

        /// <summary>
        /// Passes the workflow, the final name and the reference and face names, leaving every
        /// other argument empty.
        /// </summary>
        private void Generate(string workflow, string name, string reference = "", string face = "")
        {
            service.AddRequest(workflow, "", name, "", "", "", reference, face);
        }

        /// <summary>
        /// Polls every 100 ms and fails the test once 120 seconds have passed.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(120), "timed out");
                Thread.Sleep(100);
            }
        }

        private static int[] PngSize(string path)
        {
            byte[] png = File.ReadAllBytes(path);
            // Reads width and height as big-endian 32-bit values from the IHDR chunk, at bytes 16
            // to 19 and 20 to 23 of a PNG.
            return new[] { png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23] };
        }

        [Fact]
        public void QueuedRequestsSaveTheirImagesAndClearTheOutputFolder()
        {
            Generate(Workflow(64, 32), "first.png");
            Generate(Workflow(40, 48), "second.png");

            // An empty output folder after the second image shows that output is cleared after
            // each job; the size checks then match each file to its own request.
            WaitFor(() => File.Exists(images + "second.png") && Directory.GetFiles(output).Length == 0);
            Assert.Equal(new[] { 64, 32 }, PngSize(images + "first.png"));
            Assert.Equal(new[] { 40, 48 }, PngSize(images + "second.png"));
        }

        [Fact]
        public void NameOutsideAIImagePathWritesNothing()
        {
            Generate(Workflow(8, 8), "../escape.png");
            // after.png marks that the queue moved past the request whose name points above
            // AIImagePath.
            Generate(Workflow(8, 8), "after.png");

            WaitFor(() => File.Exists(images + "after.png"));
            Assert.False(File.Exists(Path.Combine(root, "escape.png")));
        }

        [Fact]
        public void AddRequestAfterStopServiceThrows()
        {
            service.StopService();

            // Once the service is stopped, it rejects new requests with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Generate(Workflow(8, 8), "late.png"));
        }

        [Fact]
        public void ReferenceFromFilesPathAndFaceFromFileServerReachTheInputFolder()
        {
            File.WriteAllText(Path.Combine(root, "files", "Images", "ref.png"), "reference");
            File.WriteAllText(Path.Combine(root, "server", "api", "files", "face.png"), "face");

            // ref.png exists only under FilesPath and face.png only on the file server, so each
            // source is exercised; the emptied input folder shows both were cleared after the run.
            Generate(Workflow(16, 16, LoadImage("10", "ref.png") + LoadImage("11", "face.png")), "posed.png", "ref.png", "face.png");

            WaitFor(() => File.Exists(images + "posed.png") && Directory.GetFiles(input).Length == 0);
        }

        [Fact]
        public void ReferenceFoundNowhereWritesNothing()
        {
            // missing.png is on neither source, so this request must yield no image while the next
            // one still runs.
            Generate(Workflow(8, 8, LoadImage("10", "missing.png")), "lost.png", "missing.png");
            Generate(Workflow(8, 8), "after.png");

            WaitFor(() => File.Exists(images + "after.png"));
            Assert.False(File.Exists(images + "lost.png"));
        }

        [Fact]
        public void WorkflowTheBackendRejectsIsDroppedAfterItsRetries()
        {
            // The workflow loads absent.png, but no reference is passed, so the file never reaches
            // the input folder.
            Generate(Workflow(8, 8, LoadImage("10", "absent.png")), "rejected.png");
            Generate(Workflow(8, 8), "after.png");

            WaitFor(() => File.Exists(images + "after.png"));
            Assert.False(File.Exists(images + "rejected.png"));
        }

        [Fact]
        public void SavedPidOfAnotherProgramStillStartsTheBackend()
        {
            service.StopService();
            KillBackend();
            using (Process other = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false }))
            {
                // The saved PID now belongs to an unrelated running process; the new service must
                // still start its own backend, as after.png appearing shows.
                Settings.Default.ComfyUIProcessID = other.Id;
                Settings.Default.Save();
                var restarted = new Txt2ImgService();
                restarted.AddRequest(Workflow(8, 8), "", "after.png", "", "", "", "", "");

                WaitFor(() => File.Exists(images + "after.png"));
                restarted.StopService();
                other.Kill();
            }
        }
    }
}
