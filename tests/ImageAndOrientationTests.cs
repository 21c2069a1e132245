/*
 * Tests the Color32-to-luma conversion and how a side plus an angle range becomes ItemOrientation
 * flags. The range rules are checked both through AgapiNative and through RegisterPose.
 */
using System;
using Melreren;
using UnityEngine;
using Xunit;

public class ImageAndOrientationTests
{
    [Fact]
    public void Color32ToYGivesOneLumaBytePerPixel()
    {
        var pixels = new[] { new Color32(255, 0, 0, 255), new Color32(255, 255, 255, 0), new Color32(10, 20, 30, 40) };

        // The expected bytes match (r + 2g + b) / 4, with the fraction dropped and alpha ignored:
        // 255/4 = 63, 1020/4 = 255 and 80/4 = 20.
        Assert.Equal(new byte[] { 63, 255, 20 }, UnityAgapi.Color32ToY(pixels));
    }

    [Theory]
    [InlineData(0, 0, ItemOrientation.HORIZONTAL_LEFT)]
    [InlineData(22.5f, 22.5f, ItemOrientation.OBLIQUE_LEFT)]
    [InlineData(90, 90, ItemOrientation.VERTICAL_LEFT)]
    [InlineData(10, 50, ItemOrientation.HORIZONTAL_LEFT | ItemOrientation.OBLIQUE_LEFT)]
    public void GetItemOrientationAddsEveryBandTheRangeTouches(float start, float end, ItemOrientation expected)
    {
        // A range is turned into the union of every band it touches, so 10 to 50 gives both
        // HORIZONTAL_LEFT and OBLIQUE_LEFT. BOTH over 0 to 90 gives ALL.
        Assert.Equal(expected, AgapiNative.GetItemOrientation(Orientation.LEFT, start, end));
        Assert.Equal(ItemOrientation.ALL, AgapiNative.GetItemOrientation(Orientation.BOTH, 0, 90));
    }

    [Theory]
    [InlineData(-1, 10)]
    [InlineData(0, 91)]
    [InlineData(50, 40)]
    public void GetItemOrientationRefusesBadAngles(float start, float end)
    {
        // A start below 0, an end above 90, or a start after the end each throw ArgumentException,
        // both directly and through RegisterPose.
        Assert.Throws<ArgumentException>(() => AgapiNative.GetItemOrientation(Orientation.RIGHT, start, end));
        Assert.Throws<ArgumentException>(() => Agapi.Instance.RegisterPose(Pose.P001, Orientation.RIGHT, start, end));
    }
}
