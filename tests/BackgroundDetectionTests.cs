/*
 * Tests UnityAgapi's background detection: frames given to Detect are processed off the calling
 * thread, and their events come out when the test polls Update until it returns true. Every test
 * first runs one background detection on an empty frame and then clears what was recorded. The
 * gyroscope's rotationRateUnbiased, set through Input.gyro, decides whether motion paths are
 * paused before later frames arrive.
 */
using System.Threading;
using Melreren;
using UnityEngine;
using Xunit;

public class BackgroundDetectionTests : AgapiTest
{
    readonly UnityAgapi unityAgapi = UnityAgapi.Instance;

    public BackgroundDetectionTests()
    {
        // Moves the pose handler from agapi to unityAgapi, so only the events raised through
        // UnityAgapi are recorded.
        agapi.onPoseEvent -= OnPose;
        Listen(unityAgapi);
        DetectInBackground(Frame(Draw()));
        Clear();
    }

    [Fact]
    public void EventsArriveOnTheCallingThreadAndAFrameSentMeanwhileIsDropped()
    {
        Assert.True(unityAgapi.RegisterPose(Pose.P001));
        Assert.True(unityAgapi.RegisterPose(Pose.P101));
        int thread = 0;
        unityAgapi.onPoseEvent += (e, isNew) => thread = Thread.CurrentThread.ManagedThreadId;
        // A large frame keeps the detection running while the second frame is sent.
        var large = new Agapi.Frame(new byte[2048 * 2048], 2048, 2048) { colorFormat = ColorFormat.GRAY };
        // Draws a 50 x 10 P001 box with its top left corner at (10, 1000). Being wide, flat and in
        // the left part of the frame, it is expected as LEFT at angle 0.
        for (int y = 1000; y < 1010; y++)
            for (int x = 10; x < 60; x++)
                large.image[y * 2048 + x] = (byte)Pose.P001;

        // Both calls return before the large frame is done. The single P001 event asserted below
        // means the P101 frame sent meanwhile gives no event at all.
        unityAgapi.Detect(large);
        unityAgapi.Detect(Frame(Draw((Pose.P101, 5, 20, 30, 8))));
        while (!unityAgapi.Update()) Thread.Sleep(1);

        Assert.True(Assert.Single(poses).e.Equals(Pose.P001, Orientation.LEFT, 0));
        // The handler records the thread it ran on, and that must be the test's own thread, the
        // one that called Update.
        Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
    }

    [Fact]
    public void MotionPathsPauseWhileTheHeadTurns()
    {
        Assert.True(unityAgapi.RegisterPath(Pose.M001, Orientation.LEFT, Path.DEPTH));
        var step = 0;
        // Each call draws M001 one step further right, at x = 5, 7, 9 and so on, and detects it in
        // the background.
        void Move() { DetectInBackground(Frame(Draw((Pose.M001, 5 + 2 * step++, 5, 10, 10)))); }

        // A rate of 1 about y, read by the next Update, pauses paths, so the two moves that follow
        // give no path.
        Input.gyro.rotationRateUnbiased = new Vector3(0, 1, 0);
        unityAgapi.Update();
        Move();
        Move();
        Assert.Empty(paths);

        // At 0.1 and after a 250 ms wait, Update resumes paths, and one more move, at x = 9, gives
        // exactly one DEPTH path.
        Input.gyro.rotationRateUnbiased = new Vector3(0, 0.1f, 0);
        Thread.Sleep(250);
        unityAgapi.Update();
        Move();
        PathEvent p = Assert.Single(paths);
        Assert.True(p.Equals(Pose.M001, Path.DEPTH));
    }

    [Fact]
    public void AnM001PathUnregistersWithTheOrientationItWasRegisteredWith()
    {
        // The path is registered and then unregistered with LEFT. The pause and resume below must
        // not bring it back.
        Assert.True(unityAgapi.RegisterPath(Pose.M001, Orientation.LEFT, Path.DEPTH));
        Assert.True(unityAgapi.UnregisterPath(Pose.M001, Orientation.LEFT, Path.DEPTH));

        // A pause and resume registers again only the M001 paths still counted.
        Input.gyro.rotationRateUnbiased = new Vector3(0, 1, 0);
        unityAgapi.Update();
        Input.gyro.rotationRateUnbiased = new Vector3(0, 0, 0);
        Thread.Sleep(250);
        unityAgapi.Update();
        // M001 moves 4 pixels between these two frames, enough for a path if one were still
        // registered. None is expected.
        DetectInBackground(Frame(Draw((Pose.M001, 5, 5, 10, 10))));
        DetectInBackground(Frame(Draw((Pose.M001, 9, 5, 10, 10))));

        Assert.Empty(paths);
    }
}
