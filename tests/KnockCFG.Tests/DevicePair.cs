using System.Diagnostics;
using KnockCFG;
using KnockDevice;

// A socat pseudo-terminal pair with the device stand-in on one end and Hardware on the other.
public sealed class DevicePair : IDisposable
{
    public readonly Hardware Hw = new Hardware();
    public Device Device;
    public readonly string DevicePort;
    private readonly string dir = Directory.CreateTempSubdirectory("knock").FullName;
    private readonly Process socat;

    public DevicePair(Device device)
    {
        DevicePort = dir + "/dev";
        socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/app pty,raw,echo=0,link={DevicePort}");
        for (int i = 0; i < 250 && !(File.Exists(dir + "/app") && File.Exists(DevicePort)); i++) Thread.Sleep(20);
        Device = device;
        Device.Start(DevicePort);
        Hw.setPortName(dir + "/app");
    }

    // As btn_Connect_Click: open (unless a test did), ping at most twice, read the config, start reporting, clear.
    public int Connect()
    {
        if (!Hw.IsOpen()) {
            Hw.ConfigureSerialPort();
            Hw.OpenSerialPort();
        }
        if (!Hw.IsOpen() || (0 != Hw.PingDevice() && 0 != Hw.PingDevice()) || 1 == Hw.readConfigFromDevice()) return 1;
        int ret = Hw.startKnockLevelHandler();
        Hw.clearKnockLevelList();
        return ret;
    }

    public void Dispose()
    {
        Hw.stopKnockLevelHandler();
        Hw.CloseSerialPort();
        Device.Stop();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(dir, true);
    }
}
