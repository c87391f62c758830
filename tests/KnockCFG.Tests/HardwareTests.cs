using System.ComponentModel;
using System.Diagnostics;
using KnockCFG;
using KnockDevice;
using Xunit;

// Hardware against the device stand-in, called in the order MainWindow's handlers call it.
public class ConnectionTests
{
    [Fact]
    public void ConnectReadsSettingsAndVersions()
    {
        // Firmware, hardware and serial number that the device reports in READ.
        using var pair = new DevicePair(new Device("v1.05", "B", "00001234"));
        // Empty until READ has run.
        Assert.Equal("", pair.Hw.getVersion("Firmware"));
        Assert.Equal(0, pair.Connect());
        Assert.Equal(0, pair.Hw.getConfigByName("KnockWindowType"));
        Assert.Equal(33, pair.Hw.getConfigByName("KnockWindow"));
        Assert.Equal(10, pair.Hw.getConfigByName("KnockChannel"));
        Assert.Equal(40, pair.Hw.getConfigByName("KnockFrequency"));
        Assert.Equal(100, pair.Hw.getConfigByName("KnockVolume"));
        Assert.Equal(0, pair.Hw.getConfigByName("NoiseReduction"));
        Assert.Equal(-1, pair.Hw.getConfigByName("Unknown"));
        Assert.Equal(0.3f, pair.Hw.getConfigKnockGain());
        Assert.Equal("v1.05", pair.Hw.getVersion("Firmware"));
        Assert.Equal("B", pair.Hw.getVersion("Hardware"));
        Assert.Equal("00001234", pair.Hw.getVersion("SerialNo"));
    }

    [Fact]
    public void SettingsChangeTheDeviceAndReadBack()
    {
        using var pair = new DevicePair(new Device());
        Hardware hw = pair.Hw;
        Assert.Equal(0, pair.Connect());
        (Func<int, int> config, string name, int value)[] settings = {
            (hw.configKnockWindowType, "KnockWindowType", 1), (hw.configKnockWindow, "KnockWindow", 90),
            (hw.configKnockChannel, "KnockChannel", 1), (hw.configKnockFrequency, "KnockFrequency", 63),
            (hw.configKnockVolume, "KnockVolume", 255), (hw.configNoiseReduction, "NoiseReduction", 1),
        };
        foreach (var (config, name, value) in settings) {
            Assert.Equal(0, config(value));
            Assert.Equal(value, pair.Device.Ram[name]);
            Assert.Equal(value, hw.getConfigByName(name));
            // configSet stopped reporting, so it is restarted after each change.
            Assert.Equal(0, hw.startKnockLevelHandler()); // setConnectStatus(0)
        }
        Assert.Equal(0, hw.configKnockGain(5));
        // +5 % of the default 0.3 is 0.315.
        Assert.Equal(0.315f, hw.getConfigKnockGain(), 0.0001f);
        Assert.Equal(0, hw.configKnockGain(-5));
        // The -5 % step applies to the raised factor, giving 0.3 × 1.05 × 0.95 = 0.29925, not 0.3
        // again.
        Assert.Equal(0.3f * 1.05f * 0.95f, pair.Device.RamGain, 0.0001f);
        Assert.Equal(pair.Device.RamGain, hw.getConfigKnockGain());

        Assert.Equal(1, hw.configKnockWindow(91)); // refused by the device
        // The refused value leaves the last stored 90 in place.
        Assert.Equal(90, hw.getConfigByName("KnockWindow"));
        // Nothing was saved, so the EEPROM keeps the default 33.
        Assert.Equal(33, pair.Device.Eeprom["KnockWindow"]);
    }

    [Fact]
    public void DisconnectSavesToEeprom()
    {
        using var pair = new DevicePair(new Device());
        Assert.Equal(0, pair.Connect());
        Assert.Equal(0, pair.Hw.configKnockFrequency(41));
        Assert.Equal(0, pair.Hw.configKnockGain(5));
        pair.Hw.stopKnockLevelHandler();
        Assert.Equal(0, pair.Hw.configWriteEEPROM());
        Assert.Equal(0, pair.Hw.CloseSerialPort());
        Assert.False(pair.Hw.IsOpen());
        Assert.Equal(41, pair.Device.Eeprom["KnockFrequency"]);
        Assert.Equal(pair.Device.RamGain, pair.Device.EepromGain);
    }

    [Theory]
    [InlineData("A", "v1.03", true)]
    [InlineData("B", "v1.04", false)]
    public void VersionsChooseVolumeAndNoiseReduction(string hardware, string firmware, bool old)
    {
        using var pair = new DevicePair(new Device(firmware, hardware));
        Assert.Equal(0, pair.Connect());
        Assert.Equal(hardware, pair.Hw.getVersion("Hardware"));
        Assert.Equal(old, pair.Hw.IsFirmwareOld());
    }

    [Fact]
    public void MissingPortIsReportedNotThrown()
    {
        var hw = new Hardware();
        Assert.ThrowsAny<Exception>(hw.ConfigureSerialPort); // no port chosen
        hw.setPortName("/nonexistent/knock");
        hw.ConfigureSerialPort();
        Assert.Equal(1, hw.OpenSerialPort());
        Assert.False(hw.IsOpen());
        // Writing to the unopened port throws inside sendCommand, which returns null, so the ping
        // gives 1.
        Assert.Equal(1, hw.PingDevice());
        // Closing a port that never opened counts as success.
        Assert.Equal(0, hw.CloseSerialPort());
    }

    [Fact]
    public void SilentDeviceFailsWithinTheTimeout()
    {
        using var pair = new DevicePair(new Device());
        Assert.Equal(0, pair.Connect());
        pair.Device.Stop();
        var clock = Stopwatch.StartNew();
        Assert.Equal(1, pair.Hw.PingDevice());
        Assert.Equal(1, pair.Hw.configKnockWindow(40));
        // Two timed-out commands take about 1 s; 3 s leaves slack.
        Assert.InRange(clock.ElapsedMilliseconds, 0, 3000);
        // The failed set keeps the value from READ.
        Assert.Equal(33, pair.Hw.getConfigByName("KnockWindow"));
    }
}

public class KnockLevelTests
{
    [Fact]
    public void ReportingFillsTheCurveAndTheBar()
    {
        using var pair = new DevicePair(new Device());
        Hardware hw = pair.Hw;
        Assert.Equal(0, pair.Connect());
        Assert.True(hw._knockloop);
        // At one sample about every 50 ms, 500 ms gives about 10; the range allows for jitter.
        Thread.Sleep(500);
        double[] times = hw.getTimeList(), values = hw.getValueList();
        Assert.Equal(1, hw.isValidKnockValueList());
        Assert.Equal(times.Length, values.Length);
        Assert.InRange(times.Length, 3, 20);
        Assert.All(times, t => Assert.InRange(t, 0, 5));
        Assert.All(values, v => Assert.InRange(v, 0, 100));
        Assert.InRange(hw.getKnockLevelNumber(), 0, 100);

        hw.getTimeList(); // a sample arrives before the values are taken
        // Samples arrive during the pause, so the two calls see different counts.
        Thread.Sleep(200);
        hw.getValueList();
        Assert.Equal(0, hw.isValidKnockValueList());

        Assert.Equal(0, hw.stopKnockLevelHandler());
        Assert.False(hw._knockloop);
        int count = hw.getValueList().Length;
        Thread.Sleep(300);
        // No samples are added once reporting has stopped.
        Assert.Equal(count, hw.getValueList().Length);
        hw.clearKnockLevelList();
        Assert.Empty(hw.getTimeList());
        Assert.Empty(hw.getValueList());
    }

    [Fact]
    public void DeviceLeftReportingConnectsAndTakesSettings()
    {
        using var pair = new DevicePair(new Device(reporting: true));
        pair.Hw.ConfigureSerialPort();
        pair.Hw.OpenSerialPort();
        // The queued K lines sit ahead of the first reply and have to be skipped.
        Thread.Sleep(200); // samples wait before the first ping's reply
        Assert.Equal(0, pair.Connect());
        Assert.Equal(40, pair.Hw.getConfigByName("KnockFrequency"));
        Assert.Equal(0, pair.Hw.configKnockFrequency(41));
        Assert.Equal(41, pair.Hw.getConfigByName("KnockFrequency"));
        Assert.Equal(41, pair.Device.Ram["KnockFrequency"]);
        Assert.Equal(0, pair.Hw.startKnockLevelHandler());
    }
}

// One class, so that its tests take turns with knockdefender.bin in the working directory.
public class FirmwareTests
{
    /// <summary>
    /// 3000 bytes make 23 full 128-byte blocks and a 56-byte last one.
    /// </summary>
    private static readonly byte[] Image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7919 >> 3)).ToArray();

    // btn_Firmware_Click's BackgroundWorker, polled as timer_updateGraph does
    private static void RunUpdate(Hardware hw)
    {
        var bw = new BackgroundWorker();
        bw.DoWork += hw.performFirmwareUpdate;
        bw.RunWorkerAsync();
        var clock = Stopwatch.StartNew();
        // Ends when the update is marked done, fails, the port closes, or after 30 s.
        while (hw.IsOpen() && hw.IsFirmwareUpdateInProgress() && !hw.IsFirmwareUpdateError() && clock.ElapsedMilliseconds < 30000) {
            if (hw.IsFirmwareUpdateComplete()) hw.setFirmwareUpdateDone();
            Thread.Sleep(113);
        }
    }

    [Fact]
    public void UpdateSendsTheFileToTheDevice()
    {
        File.WriteAllBytes("knockdefender.bin", Image);
        using var pair = new DevicePair(new Device());
        // initFirmwareUpdate opens the port itself.
        Assert.Equal(0, pair.Hw.initFirmwareUpdate()); // without Connect
        Assert.True(pair.Hw.IsFirmwareUpdateInProgress());
        RunUpdate(pair.Hw);
        Assert.False(pair.Hw.IsFirmwareUpdateError());
        Assert.True(pair.Hw.IsFirmwareUpdateComplete());
        Assert.False(pair.Hw.IsFirmwareUpdateInProgress());
        Assert.Equal(100, pair.Hw.getFirmwareUpdatePercentage());
        Assert.Equal(Image, pair.Device.Image);
        Assert.Equal(0, pair.Hw.PingDevice()); // restarted in normal mode
    }

    [Fact]
    public void FailedUpdateEndsInAnErrorAndConnectWorksAfter()
    {
        File.Delete("knockdefender.bin");
        using var pair = new DevicePair(new Device());
        Hardware hw = pair.Hw;
        // With no file, nothing starts and no update is marked in progress.
        Assert.NotEqual(0, hw.initFirmwareUpdate());
        Assert.False(hw.IsFirmwareUpdateInProgress());

        File.WriteAllBytes("knockdefender.bin", Image);
        Assert.Equal(0, hw.initFirmwareUpdate());
        // With the device silent, block 0 gets no reply.
        pair.Device.Stop();
        RunUpdate(hw);
        Assert.Contains("block 0", hw.getFirmwareUpdateError());
        Assert.False(hw.IsFirmwareUpdateComplete());

        // An error leaves the update in progress until the port is closed.
        hw.CloseSerialPort(); // updateFirmwareUpdateProgress on an error
        Assert.False(hw.IsFirmwareUpdateInProgress());
        // A new Device on the same port shows the Hardware object can connect again.
        pair.Device = new Device();
        pair.Device.Start(pair.DevicePort);
        Assert.Equal(0, pair.Connect());
    }
}
