/*
 * Tests that every register, add and set call on agapi returns true only when it changes
 * something. A second unregister, a mismatched argument, or an input out of range returns false.
 * It also checks that a failed child registration takes back the parent it added, and that
 * SetMultiThreading writes the flag into the native library's exported variable.
 */
using System;
using System.Runtime.InteropServices;
using Melreren;
using Xunit;

public class RegistrationTests : AgapiTest
{
    [Fact]
    public void PosesRegisterAndUnregisterOnce()
    {
        Assert.True(agapi.RegisterPose(Pose.P001, Orientation.LEFT, 0, 90));
        Assert.True(agapi.UnregisterPose(Pose.P001, Orientation.LEFT, 0, 90));
        // The second unregister finds nothing and returns false.
        Assert.False(agapi.UnregisterPose(Pose.P001, Orientation.LEFT, 0, 90));
        // An ItemOrientation with no band set is refused.
        Assert.False(agapi.RegisterPose(Pose.P001, (ItemOrientation)0));
    }

    [Fact]
    public void UnregisteringAfterUnregisterAllIsFalse()
    {
        Assert.True(agapi.RegisterPose(Pose.P001));
        Assert.True(agapi.RegisterPose(Pose.P002, Orientation.RIGHT));
        // UnregisterAllPoses with a pose removes only that pose. P002 stays registered until the
        // call with no argument.
        Assert.True(agapi.UnregisterAllPoses(Pose.P001));
        Assert.False(agapi.UnregisterPose(Pose.P001));
        Assert.True(agapi.UnregisterAllPoses());
        Assert.False(agapi.UnregisterPose(Pose.P002, Orientation.RIGHT));

        Assert.True(agapi.RegisterTransition(Pose.P001, Pose.P101));
        Assert.True(agapi.UnregisterAllTransitions());
        Assert.False(agapi.UnregisterTransition(Pose.P001, Pose.P101));

        Assert.True(agapi.RegisterPath(Pose.P001, Orientation.LEFT, Path.HORIZONTAL));
        Assert.True(agapi.UnregisterAllPaths());
        Assert.False(agapi.UnregisterPath(Pose.P001, Orientation.LEFT, Path.HORIZONTAL));
    }

    [Fact]
    public void TransitionsAndPathsUnregisterOnlyWhatIsRegistered()
    {
        Assert.True(agapi.RegisterTransition(Pose.P001, Orientation.LEFT, Pose.P101, Orientation.LEFT));
        // A different orientation matches nothing, and the LEFT transition stays registered until
        // it is named exactly.
        Assert.False(agapi.UnregisterTransition(Pose.P001, Orientation.RIGHT, Pose.P101, Orientation.LEFT));
        Assert.True(agapi.UnregisterTransition(Pose.P001, Orientation.LEFT, Pose.P101, Orientation.LEFT));

        Assert.True(agapi.RegisterPath(Pose.P008, Orientation.RIGHT, 45, Path.VERTICAL));
        Assert.False(agapi.UnregisterPath(Pose.P008, Orientation.RIGHT, 45, Path.HORIZONTAL));
        Assert.True(agapi.UnregisterPath(Pose.P008, Orientation.RIGHT, 45, Path.VERTICAL));
    }

    [Fact]
    public void ChildPosesRegisterTheirParentAndRollItBack()
    {
        // Registering the child also registers P002 LEFT as its parent. Unregistering the child
        // removes that parent too, so the next UnregisterPose is false.
        Assert.True(agapi.RegisterChildPose(Pose.P002, Orientation.LEFT, Pose.P001));
        Assert.True(agapi.UnregisterChildPose(Pose.P002, Orientation.LEFT, Pose.P001));
        Assert.False(agapi.UnregisterChildPose(Pose.P002, Orientation.LEFT, Pose.P001));
        Assert.False(agapi.UnregisterPose(Pose.P002, Orientation.LEFT));

        // A child that can't be registered takes back the P002 parent registered for it.
        Assert.False(agapi.RegisterChildPose(Pose.P002, Orientation.LEFT, (Pose)0));
        Assert.False(agapi.UnregisterPose(Pose.P002, Orientation.LEFT));
    }

    [Fact]
    public void PanelSetsAndMarkerFormatsRemoveOnlyWhatWasAdded()
    {
        Assert.True(agapi.AddPanelSet(Pose.X001, "F1", "panel", 4));
        // The same pose, format and panel are added again, this time with 0, and the call is
        // refused.
        Assert.False(agapi.AddPanelSet(Pose.X001, "F1", "panel", 0));
        Assert.False(agapi.RemovePanelSet(Pose.X001, "other"));
        Assert.True(agapi.RemovePanelSet(Pose.X001, "panel"));
        Assert.False(agapi.RemovePanelSet(Pose.X001, "panel"));

        Assert.True(agapi.AddDefaultMarkerFormat());
        // The default format can be added only once, and removed only while it is present.
        Assert.False(agapi.AddDefaultMarkerFormat());
        Assert.True(agapi.RemoveDefaultMarkerFormat());
        Assert.False(agapi.RemoveDefaultMarkerFormat());
        Assert.False(agapi.AddMarkerFormat(""));
        Assert.False(agapi.RemoveMarkerFormat("F2"));
    }

    [Fact]
    public void SettingsOutOfRangeAreRefused()
    {
        Assert.True(agapi.SetSensitivity(3));
        Assert.True(agapi.SetMultiThreading(true));
        Assert.True(agapi.SetFiltering(true));
        Assert.True(agapi.SetSearchSizeFactor(1.5f));
        // A search size factor or a downscale factor of 0 is refused, and so is a negative
        // keyframe period.
        Assert.False(agapi.SetSearchSizeFactor(0));
        Assert.True(agapi.SetDownscaleFactor(2));
        Assert.False(agapi.SetDownscaleFactor(0));
        Assert.True(agapi.SetPlanarKeyframePeriod(Pose.X001, 0.5f));
        Assert.False(agapi.SetPlanarKeyframePeriod(Pose.X001, -1));
        Assert.True(agapi.SetDetectBothHands(Pose.P001, false));
    }

    [Fact]
    public void MultiThreadingIsSentAsAsked()
    {
        // Looks up the integer variable the native library exports as multithreading, loaded from
        // the output folder, so the value SetMultiThreading sends can be read back directly.
        IntPtr multithreading = NativeLibrary.GetExport(NativeLibrary.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "libmelreren-agapi.so")), "multithreading");
        Assert.True(agapi.SetMultiThreading(true));
        Assert.Equal(1, Marshal.ReadInt32(multithreading));
        Assert.True(agapi.SetMultiThreading(false));
        Assert.Equal(0, Marshal.ReadInt32(multithreading));
    }
}
