/*
 * Tests device-profile lookup in product-profiles.json, read from the working folder. Dispose
 * deletes the file, and xUnit calls it after each test. Each product lists a manufacturer, its
 * models, and cameras with per-resolution intrinsics, an image transformation and a placement. The
 * tests check matching by manufacturer and model, the null result for a missing or broken file,
 * and the values a camera hands back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melreren;
using UnityEngine;
using Xunit;

public class ProductTests : IDisposable
{
    const string Database = "product-profiles.json";

    static string ProductJson(string manufacturer, string model)
    {
        // model is a list, so a product matches any model named in it. The second entry is the one
        // asked for.
        return "{\"manufacturer\":" + JsonSerializer.Serialize(manufacturer) + ",\"model\":[\"other\"," + JsonSerializer.Serialize(model) + "],"
            + "\"cameras\":[{\"id\":\"0\",\"resolutions\":[{\"width\":640,\"height\":480,\"LICC\":[500,510,320,240],"
            + "\"NICC\":[" + string.Join(",", Enumerable.Range(1, 16)) + "],"
            + "\"imageTransformation\":{\"verticalFlip\":false,\"horizontalFlip\":true,\"angle\":180}}],"
            + "\"transformation\":{\"translation\":[1,2,3],\"rotation\":[0.70710678,0,0,0.70710678]}}]}";
    }

    static void WriteDatabase(params string[] products)
    {
        File.WriteAllText(Database, "{\"version\":1.0,\"products\":[" + string.Join(",", products) + "]}");
    }

    public void Dispose() { File.Delete(Database); }

    [Fact]
    public void GetProductFindsTheManufacturerAndModel()
    {
        WriteDatabase(ProductJson("Acme", "H1"), ProductJson("Other", "H2"));

        var product = AgapiDeviceInfo.GetProduct("Acme", "H1");
        Assert.Equal("Acme", product.manufacturer);
        // H2 belongs only to the Other product. The lowercase manufacturer fails too, so matching
        // is case-sensitive.
        Assert.Null(AgapiDeviceInfo.GetProduct("Acme", "H2"));
        Assert.Null(AgapiDeviceInfo.GetProduct("acme", "H1"));
    }

    [Fact]
    public void GetProductAndCurrentProductUseThisDevice()
    {
        // In the stubs, this device's manufacturer and model are the OS description and the
        // machine name.
        WriteDatabase(ProductJson("Acme", "H1"), ProductJson(SystemInfo.deviceModel, SystemInfo.deviceName));

        Assert.Equal(SystemInfo.deviceModel, AgapiDeviceInfo.GetProduct().manufacturer);
        Assert.Equal(SystemInfo.deviceModel, Agapi.CurrentProduct.manufacturer);
    }

    [Fact]
    public void NoOrABrokenDatabaseGivesNull()
    {
        Assert.Null(AgapiDeviceInfo.GetProduct("Acme", "H1"));
        // Truncated JSON gives null rather than an exception.
        File.WriteAllText(Database, "{\"products\":[{");
        Assert.Null(AgapiDeviceInfo.GetProduct("Acme", "H1"));
    }

    [Fact]
    public void AProductGivesItsCameraCalibrationAndPlacement()
    {
        WriteDatabase(ProductJson("Acme", "H1"));
        var camera = AgapiDeviceInfo.GetProduct("Acme", "H1").cameras[0];
        var resolution = camera.resolutions[0];

        Assert.Equal(new double[] { 500, 510, 320, 240 }, resolution.GetLICC());
        Assert.Equal(Enumerable.Range(1, 16).Select(i => (double)i), resolution.GetNICC());
        // verticalFlip false, horizontalFlip true and angle 180 map to frame origin 1.
        Assert.Equal(1, resolution.imageTransformation.GetFrameOrigin());
        Assert.Contains("[640x480]", camera.ToString());

        // A quarter turn about z, then the translation (1, 2, 3).
        Matrix4x4 m = camera.transformation.GetMatrix();
        // The quaternion (0.7071, 0, 0, 0.7071) turns x onto y and y onto −x. Column by column,
        // this gives (0, 1, 0), (−1, 0, 0), (0, 0, 1) and the translation (1, 2, 3).
        float[] expected = { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1 };
        for (int i = 0; i < 16; i++) Assert.Equal(expected[i], m[i], 5);

        // With 15 values left, GetNICC gives sixteen zeros instead of a short array.
        resolution.NICC.RemoveAt(0);
        Assert.Equal(new double[16], resolution.GetNICC());
    }
}
