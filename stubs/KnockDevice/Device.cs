// A stand-in for the knock device, which is not here: it plays the device on a serial port and
// speaks the protocol described at the top of src/Hardware.cs. The settings live in RAM and in an
// EEPROM copy; the knock level is a simulated signal. It prints one line for each command.
using System.Globalization;
using System.IO.Ports;

namespace KnockDevice;

public class Device
{
    // MainWindow's defaults; a setting not named here is refused
    public readonly Dictionary<string, int> Eeprom = new() {
        ["KnockWindowType"] = 0, ["KnockWindow"] = 33, ["KnockChannel"] = 10,
        ["KnockFrequency"] = 40, ["KnockVolume"] = 100, ["NoiseReduction"] = 0,
    };
    public float EepromGain = 0.3f;
    public Dictionary<string, int> Ram;
    public float RamGain;
    public volatile bool Reporting;
    public byte[] Image = [];

    private static readonly Dictionary<string, (int Min, int Max)> Ranges = new() {
        ["KnockWindowType"] = (0, 1), ["KnockWindow"] = (10, 90), ["KnockChannel"] = (1, 10),
        ["KnockFrequency"] = (0, 63), ["KnockVolume"] = (0, 255), ["NoiseReduction"] = (0, 1),
    };
    private readonly string firmware, hardware, serialNo;
    private readonly List<byte> received = [];
    private readonly Random random = new();
    private readonly object writeLock = new();
    private bool updating;
    private int nextBlock;
    private volatile bool running;
    private SerialPort port;
    private Thread reader, reporter;

    public Device(string firmware = "v1.05", string hardware = "B", string serialNo = "00001234", bool reporting = false)
    {
        (this.firmware, this.hardware, this.serialNo) = (firmware, hardware, serialNo);
        Restart();
        Reporting = reporting;
    }

    public void Start(string portName)
    {
        port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One) { NewLine = "\n", ReadTimeout = 100 };
        port.Open();
        running = true;
        reader = new Thread(ReadLoop) { IsBackground = true };
        reporter = new Thread(ReportLoop) { IsBackground = true };
        reader.Start();
        reporter.Start();
    }

    // Closes the port: from then on the other end gets no replies, as from a silent device.
    public void Stop()
    {
        if (!running) return;
        running = false;
        reader.Join();
        reporter.Join();
        port.Close();
    }

    private void Restart()
    {
        Ram = new Dictionary<string, int>(Eeprom);
        RamGain = EepromGain;
        Reporting = updating = false;
    }

    private void Send(string line)
    {
        lock (writeLock) port.Write(line + "\n");
    }

    private void ReadLoop()
    {
        while (running) {
            string line;
            try { line = port.ReadLine().Trim(); } catch (TimeoutException) { continue; }
            if (line.Length == 0) continue;
            string reply = Handle(line.Split(' '));
            Console.WriteLine((line.Length > 40 ? line[..40] + "..." : line) + " -> " + reply);
            Send(reply);
        }
    }

    private void ReportLoop()
    {
        while (running) {
            Thread.Sleep(50);
            if (Reporting) Send("K " + Level());
        }
    }

    // Noise plus an occasional knock, amplified by the inverse of the gain factor.
    private int Level()
    {
        double signal = random.NextDouble() * 3;
        if (0 == random.Next(20)) signal += 10 + random.NextDouble() * 15;
        return (int)Math.Clamp(signal / RamGain, 0, 100);
    }

    private string Handle(string[] c)
    {
        if (updating) return HandleUpdate(c);
        switch (c[0]) {
            case "PING": return "OK PING";
            case "READ":
                return "OK READ " + string.Join(" ", Ram.Select(kv => kv.Key + "=" + kv.Value))
                    + " KnockGain=" + RamGain.ToString("R", CultureInfo.InvariantCulture)
                    + " Firmware=" + firmware + " Hardware=" + hardware + " SerialNo=" + serialNo;
            case "SET" when 3 == c.Length && int.TryParse(c[2], out int v):
                if ("KnockGain" == c[1]) {
                    RamGain *= 1 + v / 100f;
                    return "OK SET KnockGain " + RamGain.ToString("R", CultureInfo.InvariantCulture);
                }
                if (Ranges.TryGetValue(c[1], out var r) && v >= r.Min && v <= r.Max) {
                    Ram[c[1]] = v;
                    return "OK SET " + c[1] + " " + v;
                }
                break;
            case "SAVE":
                foreach (var kv in Ram) Eeprom[kv.Key] = kv.Value;
                EepromGain = RamGain;
                return "OK SAVE";
            case "START": Reporting = true; return "OK START";
            case "STOP": Reporting = false; return "OK STOP";
            case "UPDATE":
                Reporting = false;
                updating = true;
                received.Clear();
                nextBlock = 0;
                return "OK UPDATE";
        }
        return "ERR " + c[0];
    }

    // Update mode: numbered blocks in order, then the whole image is checked and the device restarts.
    private string HandleUpdate(string[] c)
    {
        if ("BLOCK" == c[0] && 4 == c.Length && c[1] == nextBlock.ToString()) {
            byte[] block = [];
            try { block = Convert.FromHexString(c[2]); } catch (FormatException) { }
            if (block.Length > 0 && Checksum(block) == c[3]) {
                received.AddRange(block);
                nextBlock++;
                return "OK BLOCK " + c[1];
            }
        }
        if ("DONE" == c[0] && 3 == c.Length && c[1] == received.Count.ToString() && c[2] == Checksum(received)) {
            Image = received.ToArray();
            Console.WriteLine("firmware image received: " + Image.Length + " bytes, checksum " + c[2] + "; restarting");
            Restart();
            return "OK DONE";
        }
        return "ERR " + c[0];
    }

    private static string Checksum(IEnumerable<byte> bytes) => (bytes.Sum(b => (int)b) & 0xFFFF).ToString("X4");
}
