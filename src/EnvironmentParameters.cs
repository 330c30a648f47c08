using System;

namespace ComfyBridge
{
    public class EnvironmentParameters
    {
        /// <summary>
        /// Returns the environment variable of that name, or null when it is not set.
        /// </summary>
        public string GetParameter(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }
    }
}
