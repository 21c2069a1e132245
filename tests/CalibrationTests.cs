/*
 * Tests CalibrationReader against JSON files written with CalibrationFile.ToJsonString, with the
 * eyes in the left and right sections and the sensor in pmd. Sections are filled with sixteen
 * consecutive values, so the place each element lands in can be checked. The rule under test is
 * that a section that is absent, has no matrix, or has a list of the wrong length makes the read
 * return false and gives the identity matrix. Asking GetCalibrationMatrix for an eye type gives
 * zero instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Melreren.CalibrationReader;

public class CalibrationTests
{
    static CalibrationFile.CalibratedData Section(float first)
    {
        // For example, Section(201) holds 201, 202 and so on up to 216. Element i of the matrix
        // read back must then be first + i, so the list order is the indexer order.
        return new CalibrationFile.CalibratedData { matrix = Enumerable.Range(0, 16).Select(i => first + i).ToList() };
    }

    static string Write(string path, CalibrationFile file)
    {
        File.WriteAllText(path, file.ToJsonString());
        return path;
    }

    [Fact]
    public void ReadsBothEyesAndTheSensorFromAFileItWrote()
    {
        string path = Write(Path.GetTempFileName(), new CalibrationFile { left = Section(1), right = Section(101), pmd = Section(201) });

        Assert.True(GetEyesMatrices(path, out Matrix4x4 left, out Matrix4x4 right));
        Assert.True(GetCalibrationMatrix(path, CalibrationType.PMD_SENSOR, out Matrix4x4 sensor));
        for (int i = 0; i < 16; i++)
        {
            Assert.Equal(1 + i, left[i]);
            Assert.Equal(101 + i, right[i]);
            Assert.Equal(201 + i, sensor[i]);
        }
    }

    [Fact]
    public void AMissingSectionOrFileGivesFalseAndIdentity()
    {
        // Only left is written. The call still fills left (left[0] is 1) but returns false, and
        // right comes back as identity.
        string path = Write(Path.GetTempFileName(), new CalibrationFile { left = Section(1) });

        Assert.False(GetEyesMatrices(path, out Matrix4x4 left, out Matrix4x4 right));
        Assert.Equal(1, left[0]);
        AssertIdentity(right);
        Assert.False(GetCalibrationMatrix(path, CalibrationType.PMD_SENSOR, out Matrix4x4 sensor));
        AssertIdentity(sensor);
        // A path with no file behind it behaves like a missing section.
        Assert.False(GetCalibrationMatrix(path + ".absent", CalibrationType.PMD_SENSOR, out Matrix4x4 absent));
        AssertIdentity(absent);
    }

    [Fact]
    public void ASectionWithoutAMatrixCountsAsMissing()
    {
        // Unity's JsonUtility creates every section, present in the text or not.
        var empty = new CalibrationFile.CalibratedData();
        // A section with no matrix and one with an empty list are both refused.
        string path = Write(Path.GetTempFileName(), new CalibrationFile { left = empty, right = new CalibrationFile.CalibratedData { matrix = new List<float>() }, pmd = empty });

        Assert.False(GetEyesMatrices(path, out Matrix4x4 left, out Matrix4x4 right));
        Assert.False(GetCalibrationMatrix(path, CalibrationType.PMD_SENSOR, out Matrix4x4 sensor));
        // The same temp path is overwritten, now with a good left section and an empty right one.
        Write(path, new CalibrationFile { left = Section(1), right = empty });
        Assert.False(GetEyesMatrices(path, out left, out right));
        AssertIdentity(right);
    }

    [Fact]
    public void AnEyeTypeIsRefusedWithZero()
    {
        string path = Write(Path.GetTempFileName(), new CalibrationFile { left = Section(1), right = Section(101) });

        // An eye type gives the zero matrix, not identity, and false even though both eye sections
        // exist.
        Assert.False(GetCalibrationMatrix(path, CalibrationType.LEFT_EYE, out Matrix4x4 m));
        for (int i = 0; i < 16; i++) Assert.Equal(0, m[i]);
    }

    [Fact]
    public void TheDefaultFilesAreInTheWorkingFolder()
    {
        // These two file names are what the overloads without a path read from the working folder,
        // so the finally block removes them.
        Write("eye-calibration.json", new CalibrationFile { left = Section(1), right = Section(101) });
        Write("camera-calibration.json", new CalibrationFile { pmd = Section(201) });
        try
        {
            Assert.True(GetEyesMatrices(out Matrix4x4 left, out Matrix4x4 right));
            Assert.Equal(101, right[0]);
            Assert.True(GetCalibrationMatrix(out Matrix4x4 sensor));
            // Index 14 is row 2, column 3, so it holds 201 + 14 = 215.
            Assert.Equal(215, sensor[14]);
        }
        finally
        {
            File.Delete("eye-calibration.json");
            File.Delete("camera-calibration.json");
        }
    }

    [Fact]
    public void AListOfAnotherLengthGivesIdentity()
    {
        // Three values and null are both refused; only a list of exactly sixteen values is used.
        AssertIdentity(GetMatrix4x4(new List<float> { 1, 2, 3 }));
        AssertIdentity(GetMatrix4x4(null));
    }

    internal static void AssertIdentity(Matrix4x4 m)
    {
        // The elements where i % 5 == 0 are 0, 5, 10 and 15. With element (r, c) at r + 4c, these
        // are the diagonal (r, r).
        for (int i = 0; i < 16; i++) Assert.Equal(i % 5 == 0 ? 1 : 0, m[i]);
    }
}
