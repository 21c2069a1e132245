using System;
using System.Collections.Generic;
using System.Threading;
using Melreren;
using Xunit;

// The plug-in and the native library hold global state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The native library keeps its registrations, settings and last frame between tests: each test
/// starts with none of them, listening to the events of Agapi.Instance.
/// </summary>
public abstract class AgapiTest : IDisposable
{
    protected const int Width = 64, Height = 48;

    protected readonly Agapi agapi = Agapi.Instance;
    protected readonly List<(PoseEvent e, bool isNew)> poses = new List<(PoseEvent, bool)>();
    protected readonly List<PoseEvent> lost = new List<PoseEvent>();
    protected readonly List<TransitionEvent> transitions = new List<TransitionEvent>();
    protected readonly List<PathEvent> paths = new List<PathEvent>();
    private readonly List<Agapi> sources = new List<Agapi>();

    protected AgapiTest()
    {
        agapi.UnregisterAllPoses();
        agapi.UnregisterAllTransitions();
        UnityAgapi.Instance.UnregisterAllPaths();
        agapi.SetTracking(true);
        Listen(agapi);
        agapi.Detect(Frame(Draw()));
        Clear();
    }

    protected void Listen(Agapi source)
    {
        source.onPoseEvent += OnPose;
        source.onPoseLostEvent += lost.Add;
        source.onTransitionEvent += transitions.Add;
        source.onPathEvent += paths.Add;
        sources.Add(source);
    }

    public void Dispose()
    {
        foreach (Agapi source in sources)
        {
            source.onPoseEvent -= OnPose;
            source.onPoseLostEvent -= lost.Add;
            source.onTransitionEvent -= transitions.Add;
            source.onPathEvent -= paths.Add;
        }
    }

    protected void OnPose(PoseEvent e, bool isNew) { poses.Add((e, isNew)); }

    protected void Clear()
    {
        poses.Clear();
        lost.Clear();
        transitions.Clear();
        paths.Clear();
    }

    /// <summary>A label image: each box filled with its pose's code, later boxes over earlier ones.</summary>
    protected static byte[] Draw(params (Pose pose, int x, int y, int width, int height)[] boxes)
    {
        var image = new byte[Width * Height];
        foreach (var b in boxes)
            for (int y = b.y; y < b.y + b.height; y++)
                for (int x = b.x; x < b.x + b.width; x++)
                    image[y * Width + x] = (byte)b.pose;
        return image;
    }

    protected static Agapi.Frame Frame(byte[] image)
    {
        return new Agapi.Frame(image, Width, Height) { colorFormat = ColorFormat.GRAY };
    }

    protected void Detect(params (Pose pose, int x, int y, int width, int height)[] boxes)
    {
        agapi.Detect(Frame(Draw(boxes)));
    }

    /// <summary>As a game script does: Detect, then Update once a frame until it returns true.</summary>
    protected static void DetectInBackground(Agapi.Frame frame)
    {
        UnityAgapi.Instance.Detect(frame);
        while (!UnityAgapi.Instance.Update()) Thread.Sleep(1);
    }
}
