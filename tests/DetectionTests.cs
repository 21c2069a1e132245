/*
 * Tests pose, transition, path, child-pose and panel detection on label frames drawn by the base
 * class, where a pixel holds a pose code as in Program's frame. Box tuples are (pose, x, y, width,
 * height) in pixels. The events recorded in poses, lost, transitions and paths are checked for
 * their order, isNew flags, ids and geometry.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Melreren;
using UnityEngine;
using Xunit;

public class DetectionTests : AgapiTest
{
    // Square boxes are oblique (45 degrees); in the left half of the image they are LEFT.
    static readonly (Pose, int, int, int, int) LeftP001 = (Pose.P001, 5, 5, 10, 10);

    [Fact]
    public void ARegisteredPoseIsNewThenCurrentThenLost()
    {
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 45));

        Detect(LeftP001);
        Detect(LeftP001);
        Detect();

        Assert.Equal(new[] { true, false }, poses.Select(p => p.isNew));
        Assert.True(poses[0].e.Equals(Pose.P001, Orientation.LEFT, 45));
        Assert.Equal(poses[0].e.id, poses[1].e.id);
        Assert.Equal(poses[0].e.id, Assert.Single(lost).id);
    }

    [Fact]
    public void ATransitionGoesFromTheOldPoseToTheNew()
    {
        // The transition needs P001 first and then P101 in the same place, both LEFT at 45
        // degrees.
        Assert.True(agapi.RegisterTransition(Pose.P001, Orientation.LEFT, 45, Pose.P101, Orientation.LEFT, 45));

        Detect(LeftP001);
        Detect((Pose.P101, 5, 5, 10, 10));

        TransitionEvent t = Assert.Single(transitions);
        Assert.True(t.Equals(Pose.P001, Pose.P101));
        Assert.True(t.Equals(Pose.P001, Orientation.LEFT, 45, Pose.P101, Orientation.LEFT, 45));
        // RIGHT does not match the LEFT the transition was registered with.
        Assert.False(t.Equals(Pose.P001, Orientation.RIGHT, Pose.P101, Orientation.LEFT));
        Assert.StartsWith("TransitionEvent[in=PoseEvent[", t.ToString());
    }

    [Fact]
    public void APathFollowsTheMovingPose()
    {
        Assert.True(agapi.RegisterPath(Pose.P008, Orientation.LEFT, 45, Path.HORIZONTAL));

        // The first two frames show P008 in the same place and give no path. The third moves it 4
        // pixels right and gives exactly one HORIZONTAL path.
        Detect((Pose.P008, 5, 5, 10, 10));
        Detect((Pose.P008, 5, 5, 10, 10));
        Assert.Empty(paths);
        Detect((Pose.P008, 9, 5, 10, 10));

        PathEvent p = Assert.Single(paths);
        Assert.True(p.Equals(Pose.P008, Orientation.LEFT, 0, 90, Path.HORIZONTAL));
        Assert.False(p.Equals(Pose.P008, Path.VERTICAL));
        // Motion is measured in image heights: 4 pixels over Height. Nothing moved vertically, so
        // the y motion is 0.
        Assert.Equal(4f / Height, p.pathMotion[0], 5);
        Assert.Equal(0, p.pathMotion[1]);
        Assert.Equal(p.poseStart.id, p.poseEnd.id);
    }

    [Fact]
    public void AChildInsideItsParentIsLinkedToIt()
    {
        // A flat (horizontal) P002 palm with a P001 finger on it.
        Assert.True(agapi.RegisterChildPose(Pose.P002, Orientation.LEFT, Pose.P001, 0, 0, 0.5f, 1));

        // The palm spans x = 2 to 30. In the first frame the finger's centre (8, 24) lies (8 − 2)
        // / 28 = 6/28 across the palm. In the second frame it lies (24 − 2) / 28 = 22/28 across,
        // beyond the 0.5 passed at registration.
        Detect((Pose.P002, 2, 20, 28, 8), (Pose.P001, 6, 22, 4, 4));
        Detect((Pose.P002, 2, 20, 28, 8), (Pose.P001, 22, 22, 4, 4));
        Assert.True(agapi.UnregisterChildPose(Pose.P002, Orientation.LEFT, Pose.P001));

        // Events come in the order of the pose codes: P001 before P002.
        PoseEvent child = poses[0].e, parent = poses[1].e;
        Assert.True(parent.Equals(Pose.P002, Orientation.LEFT, 0));
        Assert.Same(child, Assert.Single(parent.childEvents));
        Assert.Equal(parent.id, child.parentId);
        Assert.Equal(6f / 28, child.relativeArea.centerX, 5);
        // Outside the region the child is not reported.
        Assert.Equal(3, poses.Count);
        Assert.Empty(poses[2].e.childEvents);
    }

    [Fact]
    public void AFrameFromAPointerWithPaddedRowsGivesThePosition()
    {
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 45));
        // Each row is 72 bytes: 64 pixels followed by 8 bytes of padding that Detect has to skip.
        const int stride = Width + 8;
        byte[] image = Draw(LeftP001), padded = new byte[stride * Height];
        for (int y = 0; y < Height; y++) Array.Copy(image, y * Width, padded, y * stride, Width);
        IntPtr pixels = Marshal.AllocHGlobal(padded.Length);
        try
        {
            Marshal.Copy(padded, 0, pixels, padded.Length);
            var frame = new Agapi.Frame(pixels, Width, Height, 1) { colorFormat = ColorFormat.GRAY, stride = stride };
            // The four values are 500, 250, 32 and 24. They are used in the position check below.
            frame.LICC = new double[] { 500, 250, 32, 24 };
            agapi.Detect(frame);
        }
        finally
        {
            // The pixels are freed as soon as Detect returns, before any event is read.
            Marshal.FreeHGlobal(pixels);
        }

        PoseEvent e = Assert.Single(poses).e;
        // The box is 10 pixels wide, so its relative width is 10 / Height.
        Assert.Equal(10f / Height, e.relativeImage.width, 5);
        // The box centre (10, 10) lies 22 pixels left of and 14 above the image centre, at 0.5 m.
        Vector3 position = e.GetPosition();
        // The asserted values equal (10 − 32) / 500 × 0.5 = −0.022 and (24 − 10) / 250 × 0.5 =
        // 0.028, with z at −0.5.
        Assert.Equal(-0.022f, position.x, 5);
        Assert.Equal(0.028f, position.y, 5);
        Assert.Equal(-0.5f, position.z, 5);
        Quaternion rotation = e.GetRotation();
        Assert.Equal(new[] { 0f, 0, 0, 1 }, new[] { rotation.x, rotation.y, rotation.z, rotation.w });
        Assert.StartsWith("PoseEvent[id=" + e.id + ", pose=P001, parent=0 orientation=LEFT, angle=45", e.ToString());
    }

    [Fact]
    public void OnlyPosesRegisteredForTheirSideAreReported()
    {
        Detect(LeftP001);
        Assert.Empty(poses);

        // A registration for RIGHT alone still reports nothing for a box on the left side.
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.RIGHT, 0, 90));
        Detect(LeftP001);
        Assert.Empty(poses);

        // With both hands on, the RIGHT registration picks up the left box, and the event carries
        // LEFT.
        Assert.True(agapi.SetDetectBothHands(Pose.P001, true));
        Detect(LeftP001);
        Assert.True(agapi.SetDetectBothHands(Pose.P001, false));
        Assert.True(Assert.Single(poses).e.Equals(Pose.P001, Orientation.LEFT));
    }

    [Fact]
    public void WithoutTrackingEachFramesPoseIsNew()
    {
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 45));
        // With tracking off, two identical frames give two new events with different ids, plus one
        // lost event even though no empty frame was sent.
        Assert.True(agapi.SetTracking(false));

        Detect(LeftP001);
        Detect(LeftP001);

        Assert.Equal(new[] { true, true }, poses.Select(p => p.isNew));
        Assert.NotEqual(poses[0].e.id, poses[1].e.id);
        Assert.Single(lost);
    }

    [Fact]
    public void APoseCarriesItsPanelPayloadAndClick()
    {
        Assert.True(agapi.RegisterPose(Pose.X001, Orientation.RIGHT, 45));
        Assert.True(agapi.RegisterPose(Pose.P501, Orientation.LEFT, 45));
        // The panel name PANEL-7 must come back as the data of the X001 event. The P501 event's
        // data stays null.
        Assert.True(agapi.AddPanelSet(Pose.X001, "F1", "PANEL-7", 2));
        byte[] image = Draw((Pose.X001, 40, 5, 10, 10), (Pose.P501, 5, 30, 10, 10));
        // Sets the top bit of one label pixel inside the P501 box (row 35, column 10). The test
        // expects this to mark a finger click on P501 alone.
        image[35 * Width + 10] |= 0x80;

        agapi.Detect(Frame(image));
        Assert.True(agapi.RemovePanelSet(Pose.X001, "PANEL-7"));

        PoseEvent p501 = poses[0].e, x001 = poses[1].e;
        Assert.Equal("PANEL-7", x001.data);
        Assert.False(x001.fingerClicked);
        Assert.True(p501.fingerClicked);
        Assert.Null(p501.data);
    }

    [Fact]
    public void FlippedSetsAndClearsOnlyBitZeroOfOrigin()
    {
        var frame = Frame(Draw());
        // The deprecated flipped property is set and cleared here. Only bit 0 of origin changes,
        // so origin goes 2, then 3, then back to 2.
        frame.origin = 2;
#pragma warning disable CS0618
        frame.flipped = true;
        Assert.Equal(3, frame.origin);
        frame.flipped = false;
        Assert.False(frame.flipped);
#pragma warning restore CS0618
        Assert.Equal(2, frame.origin);
    }

    [Fact]
    public void ALostPoseIsHeardWithoutAPoseListener()
    {
        // Lost events are still recorded after the pose handler is removed.
        agapi.onPoseEvent -= OnPose;
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 45));

        Detect(LeftP001);
        Detect();

        Assert.True(Assert.Single(lost).Equals(Pose.P001));
    }

    [Fact]
    public void AFrameWithNoImageRaisesNothingAndKeepsThePoses()
    {
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 45));

        Detect(LeftP001);
        // A frame with no pixels gives no event. It also doesn't break tracking: the next frame's
        // pose is not new, and nothing is lost.
        agapi.Detect(Frame(new byte[0]));
        Detect(LeftP001);

        Assert.Equal(new[] { true, false }, poses.Select(p => p.isNew));
        Assert.Empty(lost);
    }
}
