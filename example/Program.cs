// Plays a game script's part: licenses the plug-in, registers a pose, listens to pose events
// and runs detection on a frame it draws.
using System;
using System.Threading;
using Melreren;

static class Program
{
    static int Main()
    {
        try
        {
            if (!UnityAgapi.Init())
            {
                Console.Error.WriteLine("Init failed: no licence key in Resources/License (see the log above).");
                return 1;
            }
        }
        catch (InvalidOperationException e)
        {
            Console.Error.WriteLine("Init failed: " + e.Message);
            return 1;
        }

        UnityAgapi agapi = UnityAgapi.Instance;
        agapi.RegisterPose(Pose.P001);
        agapi.onPoseEvent += (e, isNew) => Console.WriteLine((isNew ? "New: " : "") + e);

        // A 64x48 label frame: one flat P001 hand in the left half.
        const int width = 64, height = 48;
        byte[] image = new byte[width * height];
        for (int y = 20; y < 28; y++)
            for (int x = 5; x < 35; x++)
                image[y * width + x] = (byte)Pose.P001;

        agapi.Detect(new Agapi.Frame(image, width, height) { colorFormat = ColorFormat.GRAY });
        while (!agapi.Update()) Thread.Sleep(1);
        return 0;
    }
}
