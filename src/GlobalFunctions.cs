using System;
using System.IO;

namespace ComfyBridge
{
    public class GlobalFunctions
    {
        /// <summary>
        /// Returns the file's bytes in base64, or an empty string while the file cannot be read.
        /// </summary>
        public string FileToBase64(string path)
        {
            try
            {
                return Convert.ToBase64String(File.ReadAllBytes(path));
            }
            catch (IOException)
            {
                return "";
            }
        }

        public void Base64ToFile(string base64, string path)
        {
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
        }
    }
}
