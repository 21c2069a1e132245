// Stand-in for the Unity engine's Application, RuntimePlatform and SystemInfo: the values of
// this machine, as a desktop player would report them.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        Android = 11,
        WSAPlayerX86 = 18,
    }

    public static class Application
    {
        /// <summary>
        /// This stub always reports LinuxPlayer, whatever machine it runs on, while Unity's
        /// Application.platform gives the platform the player is actually running on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

        public static string productName
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                return entry != null ? entry.GetName().Name : "";
            }
        }

        public static string identifier { get { return productName; } }

        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, productName + "_Data"); } }

        public static string persistentDataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), productName); }
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }

        public static string deviceName { get { return Environment.MachineName; } }

        public static string deviceUniqueIdentifier
        {
            get { return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName; }
        }
    }
}
