using System;
using System.IO;
using System.Threading;
using ComfyBridge;

namespace Example
{
    public static class Program
    {
        // Example.exe <workflow.json> <final file name> [reference image] [face image]
        public static void Main(string[] args)
        {
            var service = new Txt2ImgService();
            service.AddRequest(File.ReadAllText(args[0]), "", args[1], "", "", "",
                args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "");

            string image = Environment.GetEnvironmentVariable("AIImagePath") + args[1];
            while (!File.Exists(image))
            {
                Thread.Sleep(500);
            }
            // The job clears ComfyUI's output and input folders right after it writes the image.
            Thread.Sleep(1000);
            Console.WriteLine(image);
            service.StopService();
        }
    }
}
