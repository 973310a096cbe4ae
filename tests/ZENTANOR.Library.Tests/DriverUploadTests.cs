/*
 * Runs a device-manager service locally, points the driver's automatic upload at it and checks
 * what arrives. Upload builds a cell, loads the upload settings, adds the shared PtpLinLin task
 * and then polls the driver's upload status, because the upload result appears after AddTask
 * returns. One fact compares the files on disk under a temporary root with the result's files. The
 * other checks that a refused login leaves that root absent.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Drivers.LANDALIA;
using ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;
using ZENTANOR.Library.Robots.LANDALIA;

namespace ZENTANOR.Library.Tests;

/// <summary>KSS_KRL's upload to an iiQKA.OS 2 controller, here the stand-in device manager of stubs/SpocService on this machine.</summary>
public class DriverUploadTests
{
    private static async Task<(SimulationResult Result, IiqkaUploadResult Upload, string Root)> Upload(string password)
    {
        // A fresh GUID in "N" form, 32 hex digits, gives each call its own root, so the two tests
        // never see each other's files.
        string root = Path.Combine(Path.GetTempPath(), "device-manager-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the system choose a free port, and Urls.First() below reads back the bound
        // address. The service is disposed when Upload returns.
        await using var deviceManager = SpocService.DeviceManagerStandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--root", root, "--Logging:LogLevel:Default", "Warning" });
        await deviceManager.StartAsync();

        KSS_KRL_Driver driver = new();
        DriverTests.Cell(new LANDALIA_KR10R11003(), driver);
        driver.Settings.Settings.LoadFromDictionary(new Dictionary<string, string>
        {
            ["ProgramName"] = "upload_test",
            ["KSSVersion"] = KSS_KRL_Settings.KssVersionIiqkaOs2,
            ["ControllerAddress"] = deviceManager.Urls.First(),
            ["ControllerPassword"] = password,
            ["AutoUpload"] = "true",
        });

        SimulationResult result = await driver.AddTask(DriverTests.PtpLinLin(new float[] { 540, 0, 805, 180, 0, 180 }));
        // Polls every 100 ms for at most 300 rounds, about 30 s; LastResult stays null if no
        // upload has finished by then.
        for (int i = 0; i < 300 && driver.IiqkaUpload.Status.LastResult is null; i++)
            await System.Threading.Tasks.Task.Delay(100);
        return (result, driver.IiqkaUpload.Status.LastResult, root);
    }

    [Fact]
    public async System.Threading.Tasks.Task KrlProgramReachesTheDeviceManager()
    {
        var (result, upload, root) = await Upload("landalia");

        Assert.True(upload.Success, upload.Error);
        Assert.Equal("ROBOTER/KRC/R1/Program/upload_test.src", upload.RemotePath);
        // Each generated file must sit under the program folder of the root with exactly the
        // content the result holds.
        foreach (ProgramFile file in result.Files)
            Assert.Equal(file.Content, File.ReadAllText(Path.Combine(root, "ROBOTER/KRC/R1/Program", file.Name)));
    }

    [Fact]
    public async System.Threading.Tasks.Task WrongLoginUploadsNothing()
    {
        var (_, upload, root) = await Upload("wrong");

        Assert.False(upload.Success);
        Assert.Contains("Unauthenticated", upload.Error);
        // When the login is refused, the root folder is never created, so not even an empty
        // directory is written.
        Assert.False(Directory.Exists(root));
    }
}
