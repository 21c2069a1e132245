// Stand-in for the Unity engine's Input, Gyroscope and Time. The headset's gyroscope is played
// by whoever plays the device: it sets rotationRateUnbiased.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public class Gyroscope
    {
        public bool enabled { get; set; }
        public Vector3 rotationRateUnbiased { get; set; }
    }

    public static class Input
    {
        private static readonly Gyroscope gyroscope = new Gyroscope();

        public static Gyroscope gyro { get { return gyroscope; } }
    }

    public static class Time
    {
        private static readonly DateTime processStart = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup
        {
            get { return (float)(DateTime.Now - processStart).TotalSeconds; }
        }
    }
}
