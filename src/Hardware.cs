/*
 * Hardware does all the talking to the knock device over a serial port.
 *
 * Protocol: 115200 baud, 8N1, ASCII lines ending in "\n". Every command gets one reply line,
 * "OK <command> [values]" or "ERR <command>", within REPLY_TIMEOUT ms; anything else is skipped.
 *   PING                  -> OK PING
 *   READ                  -> OK READ Name=value ... (the settings, KnockGain, Firmware, Hardware, SerialNo)
 *   SET <Name> <value>    -> OK SET <Name> <value now stored> (for KnockGain the value sent is a step in %)
 *   SAVE                  -> OK SAVE (settings to EEPROM)
 *   START, STOP           -> OK START, OK STOP; while reporting, the device sends "K <level 0-100>"
 *                            about every 50 ms
 *   UPDATE                -> OK UPDATE (firmware update mode)
 *   BLOCK <n> <hex> <sum> -> OK BLOCK <n>, n from 0; sum is the byte sum & 0xFFFF as 4 hex digits
 *   DONE <length> <sum>   -> OK DONE; the device checks the whole image and restarts
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace KnockCFG
{
    /// <summary>
    /// Holds one serial port that the command calls and knockLevelLoop both read, so SET, SAVE and
    /// UPDATE stop knock reporting before they send.
    /// </summary>
    public class Hardware
    {
        private const int BAUD_RATE = 115200;
        private const int REPLY_TIMEOUT = 500; // ms
        private const int FIRMWARE_BLOCK_SIZE = 128;
        /// <summary>
        /// Samples older than this, counted back from the newest sample, are dropped from the curve
        /// lists.
        /// </summary>
        private const double KNOCK_LIST_SECONDS = 5.0;
        // the first firmware version with noise reduction
        private static readonly Version FIRMWARE_NOISE_REDUCTION = new Version(1, 4);

        // true while knock reporting runs; MainWindow's timer resets it when the port is gone
        public volatile bool _knockloop = false;

        private SerialPort port = null;
        private String portName = "";
        private String lastError = "";
        // everything READ returned, by name
        private Dictionary<String, String> config = new Dictionary<String, String>();

        private Thread knockThread = null;
        private readonly object knockLock = new object();
        private readonly Stopwatch knockClock = Stopwatch.StartNew();
        private List<double> knockTimes = new List<double>();
        private List<double> knockValues = new List<double>();
        private int knockLevel = 0;
        /// <summary>
        /// knockCount only ever grows and clearKnockLevelList leaves it alone, so the start check
        /// and isValidKnockValueList still work after a clear.
        /// </summary>
        private int knockCount = 0, lastTimeCount = 0, lastValueCount = 0;

        private byte[] fwImage = null;
        /// <summary>
        /// Written on the BackgroundWorker thread and read by the timer, hence volatile.
        /// </summary>
        private volatile bool fwInProgress = false, fwComplete = false;
        private volatile String fwError = "";
        private volatile int fwPercentage = 0;

        public void DEBUG(String s) {
            Console.WriteLine(s);
        }

        public String[] ListComPorts() {
            return SerialPort.GetPortNames();
        }

        public void setPortName(String name) {
            portName = name;
        }

        public String getPortName() {
            return portName;
        }

        public void ConfigureSerialPort() {
            // With portName still "" the SerialPort constructor throws; initFirmwareUpdate catches
            // that.
            port = new SerialPort(portName, BAUD_RATE, Parity.None, 8, StopBits.One);
            port.NewLine = "\n";
            // The short read timeout lets the reply loop and knockLevelLoop wake every 100 ms to
            // check their deadline or stop flag.
            port.ReadTimeout = 100;
            port.WriteTimeout = REPLY_TIMEOUT;
        }

        /// <summary>
        /// Returns 0 on success and 1 on failure, like every int-returning method here.
        /// </summary>
        public int OpenSerialPort() {
            try {
                port.Open();
                return 0;
            } catch (Exception e) {
                DEBUG("OpenSerialPort: " + e.Message);
                return 1;
            }
        }

        public bool IsOpen() {
            return (null != port) && port.IsOpen;
        }

        public int CloseSerialPort() {
            // Cleared before closing, so a running or failed update ends for the polling timer
            // even if Close throws.
            fwInProgress = false;
            try {
                if (IsOpen()) {
                    port.Close();
                }
            } catch (Exception e) {
                DEBUG("CloseSerialPort: " + e.Message);
                return 1;
            }
            return 0;
        }

        /* Sends a command and returns what its OK reply carries after the command's name, or null
           (and the reason in lastError) when it was refused or not answered. */
        private String sendCommand(String cmd) {
            // Replies are matched on the first word, e.g. "SET" for "SET KnockWindow 90", so lines
            // answering other commands are skipped.
            String name = cmd.Split(' ')[0];
            lastError = "no reply";
            try {
                port.Write(cmd + "\n");
                // The deadline covers the whole wait, and each ReadLine blocks at most 100 ms, so
                // a silent device costs about 500 to 600 ms.
                DateTime end = DateTime.Now.AddMilliseconds(REPLY_TIMEOUT);
                while (DateTime.Now < end) {
                    String line;
                    try {
                        line = port.ReadLine().Trim();
                    } catch (TimeoutException) {
                        continue;
                    }
                    // knock samples and stale lines are skipped
                    if (line == "OK " + name || line.StartsWith("OK " + name + " ")) {
                        // "OK " is 3 characters, so "OK SET KnockWindow 90" gives "KnockWindow
                        // 90". A bare "OK PING" gives "", not null, which still counts as success.
                        return line.Substring(3 + name.Length).Trim();
                    }
                    if (line.StartsWith("ERR " + name)) {
                        lastError = "refused";
                        // A refusal ends the wait at once instead of running out the deadline.
                        break;
                    }
                }
            } catch (Exception e) {
                // A closed port or a write failure lands here, so the caller gets null, not an
                // exception.
                lastError = e.Message;
            }
            DEBUG("sendCommand " + name + ": " + lastError);
            return null;
        }

        public int PingDevice() {
            return (null == sendCommand("PING")) ? 1 : 0;
        }

        public int readConfigFromDevice() {
            String reply = sendCommand("READ");
            if (null == reply) {
                return 1;
            }
            // Cleared only after a successful reply, so a failed READ keeps the earlier settings.
            config.Clear();
            foreach (String item in reply.Split(' ')) {
                String[] kv = item.Split('=');
                if (2 == kv.Length) {
                    config[kv[0]] = kv[1];
                }
            }
            return 0;
        }

        public int getConfigByName(String name) {
            String s;
            int v;
            // -1 means missing or not an integer.
            if (config.TryGetValue(name, out s) && int.TryParse(s, out v)) {
                return v;
            }
            return -1;
        }

        public float getConfigKnockGain() {
            String s;
            float f;
            // InvariantCulture lets "0.3" parse the same way under comma-decimal cultures.
            if (config.TryGetValue("KnockGain", out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
                return f;
            }
            return -1.0f;
        }

        public String getVersion(String name) {
            String s;
            return config.TryGetValue(name, out s) ? s : "";
        }

        public bool IsFirmwareOld() {
            Version v;
            // "v1.05" parses as 1.5, which is not below 1.4. A missing or unparsable version
            // counts as old.
            if (!Version.TryParse(getVersion("Firmware").TrimStart('v'), out v)) {
                return true;
            }
            return v < FIRMWARE_NOISE_REDUCTION;
        }

        /* Knock reporting is stopped first; the value the device stored is kept for getConfigByName. */
        private int configSet(String name, int value) {
            // Stopped first because knockLevelLoop reads the same port and would swallow the SET
            // reply.
            if (1 == stopKnockLevelHandler()) {
                return 1;
            }
            String reply = sendCommand("SET " + name + " " + value);
            if (null == reply) {
                return 1;
            }
            String[] r = reply.Split(' ');
            // The reply must be exactly "<name> <value>". The stored value can differ from the one
            // sent, as with the KnockGain step.
            if (2 != r.Length || name != r[0]) {
                return 1;
            }
            config[name] = r[1];
            return 0;
        }

        public int configKnockWindowType(int v) {
            return configSet("KnockWindowType", v);
        }

        public int configKnockWindow(int v) {
            return configSet("KnockWindow", v);
        }

        public int configKnockChannel(int v) {
            return configSet("KnockChannel", v);
        }

        public int configKnockFrequency(int v) {
            return configSet("KnockFrequency", v);
        }

        /* v is a step in percent (+5, -5) of the device's stored factor */
        public int configKnockGain(int v) {
            return configSet("KnockGain", v);
        }

        public int configKnockVolume(int v) {
            return configSet("KnockVolume", v);
        }

        public int configNoiseReduction(int v) {
            return configSet("NoiseReduction", v);
        }

        public int configWriteEEPROM() {
            if (1 == stopKnockLevelHandler()) {
                return 1;
            }
            return (null == sendCommand("SAVE")) ? 1 : 0;
        }

        public int startKnockLevelHandler() {
            if (null != knockThread && knockThread.IsAlive) {
                return 0;
            }
            if (null == sendCommand("START")) {
                return 1;
            }
            // Start succeeds only when a sample newer than this count arrives within
            // REPLY_TIMEOUT.
            int count;
            lock (knockLock) {
                count = knockCount;
            }
            // Set before Start, or the new thread would see false and exit at once.
            _knockloop = true;
            knockThread = new Thread(knockLevelLoop);
            knockThread.IsBackground = true;
            knockThread.Start();

            DateTime end = DateTime.Now.AddMilliseconds(REPLY_TIMEOUT);
            while (DateTime.Now < end) {
                lock (knockLock) {
                    if (count != knockCount) {
                        return 0;
                    }
                }
                Thread.Sleep(10);
            }
            DEBUG("startKnockLevelHandler: no knock level received.");
            // Sends STOP so the device does not keep reporting after a failed start.
            stopKnockLevelHandler();
            return 1;
        }

        public int stopKnockLevelHandler() {
            // Join waits up to one read timeout for the loop to notice the flag. After that only
            // sendCommand reads the port.
            _knockloop = false;
            if (null != knockThread) {
                knockThread.Join();
                knockThread = null;
            }
            // With the port closed there is nothing to stop, which counts as success.
            if (!IsOpen()) {
                return 0;
            }
            return (null == sendCommand("STOP")) ? 1 : 0;
        }

        private void knockLevelLoop() {
            while (_knockloop) {
                String line;
                try {
                    line = port.ReadLine().Trim();
                } catch (TimeoutException) {
                    continue;
                } catch (Exception e) {
                    // the port is gone: _knockloop stays true, so the timer resets the Connect button
                    DEBUG("knockLevelLoop: " + e.Message);
                    // Calls CloseSerialPort rather than stopKnockLevelHandler, whose Join would
                    // wait on this very thread.
                    CloseSerialPort();
                    return;
                }
                int v;
                if (!line.StartsWith("K ") || !int.TryParse(line.Substring(2), out v)) {
                    continue;
                }
                double t = knockClock.Elapsed.TotalSeconds;
                lock (knockLock) {
                    knockTimes.Add(t);
                    knockValues.Add(v);
                    knockLevel = v;
                    knockCount++;
                    // The newest sample is always kept, so knockTimes[0] exists here.
                    while (knockTimes[0] < t - KNOCK_LIST_SECONDS) {
                        knockTimes.RemoveAt(0);
                        knockValues.RemoveAt(0);
                    }
                }
            }
        }

        public void clearKnockLevelList() {
            lock (knockLock) {
                knockTimes.Clear();
                knockValues.Clear();
                knockLevel = 0;
            }
        }

        /* seconds from the oldest sample kept */
        public double[] getTimeList() {
            lock (knockLock) {
                lastTimeCount = knockCount;
                double[] l = new double[knockTimes.Count];
                for (int i = 0; i < l.Length; i++) {
                    // Times are shifted to start at 0, so samples at 12.30, 12.35 and 12.40 s give
                    // 0, 0.05 and 0.10.
                    l[i] = knockTimes[i] - knockTimes[0];
                }
                return l;
            }
        }

        public double[] getValueList() {
            lock (knockLock) {
                lastValueCount = knockCount;
                return knockValues.ToArray();
            }
        }

        /* 0 when a sample arrived between getTimeList and getValueList */
        public int isValidKnockValueList() {
            lock (knockLock) {
                // Compares the counts seen by the two calls, so both must run first. A 1 means the
                // arrays hold the same samples.
                return (lastTimeCount == lastValueCount) ? 1 : 0;
            }
        }

        public int getKnockLevelNumber() {
            lock (knockLock) {
                return knockLevel;
            }
        }

        public int initFirmwareUpdate() {
            try {
                // Relative path, so the file is read from the working directory.
                fwImage = File.ReadAllBytes("knockdefender.bin");
            } catch (Exception e) {
                DEBUG("initFirmwareUpdate: " + e.Message);
                return 1;
            }
            if (0 == fwImage.Length) {
                return 1;
            }
            bool opened = false;
            // Opens the port when needed, and closes it again only if it opened it and UPDATE then
            // fails.
            if (!IsOpen()) {
                try {
                    ConfigureSerialPort();
                } catch (Exception e) {
                    DEBUG("initFirmwareUpdate: " + e.Message);
                    return 1;
                }
                if (1 == OpenSerialPort()) {
                    return 1;
                }
                opened = true;
            }
            stopKnockLevelHandler();
            if (null == sendCommand("UPDATE")) {
                if (opened) {
                    CloseSerialPort();
                }
                return 1;
            }
            fwPercentage = 0;
            fwError = "";
            fwComplete = false;
            // Set last, only after the device accepted UPDATE.
            fwInProgress = true;
            return 0;
        }

        /// <summary>
        /// A 16-bit byte sum: bytes FF FF 02 add up to 0x200, which is sent as "0200".
        /// </summary>
        private static int checksum(byte[] b) {
            int s = 0;
            foreach (byte x in b) {
                s += x;
            }
            return s & 0xFFFF;
        }

        /* runs on a BackgroundWorker; the timer polls the progress */
        public void performFirmwareUpdate(object sender, DoWorkEventArgs e) {
            // Rounded up, so 3000 bytes make 24 blocks, the last holding 56 bytes.
            int blocks = (fwImage.Length + FIRMWARE_BLOCK_SIZE - 1) / FIRMWARE_BLOCK_SIZE;
            for (int n = 0; n < blocks; n++) {
                byte[] block = new byte[Math.Min(FIRMWARE_BLOCK_SIZE, fwImage.Length - n * FIRMWARE_BLOCK_SIZE)];
                Array.Copy(fwImage, n * FIRMWARE_BLOCK_SIZE, block, 0, block.Length);
                // ToString gives "0A-FF-..."; with the dashes removed, a full block is 256 hex
                // digits.
                String reply = sendCommand("BLOCK " + n + " " + BitConverter.ToString(block).Replace("-", "") + " " + checksum(block).ToString("X4"));
                // The reply must be exactly the block number; null, a refusal or another number
                // stops the update.
                if (n.ToString() != reply) {
                    fwError = "ERROR: Firmware Update FAILED at block " + n + " of " + blocks + ": " + lastError;
                    return;
                }
                // Integer percent: with 24 blocks it is 4 after the first block and 100 after the
                // last.
                fwPercentage = 100 * (n + 1) / blocks;
            }
            if (null == sendCommand("DONE " + fwImage.Length + " " + checksum(fwImage).ToString("X4"))) {
                fwError = "ERROR: Firmware Update FAILED: image check: " + lastError;
                return;
            }
            // fwInProgress stays true here and on error; only setFirmwareUpdateDone or
            // CloseSerialPort clears it.
            fwComplete = true;
        }

        public bool IsFirmwareUpdateInProgress() {
            return fwInProgress;
        }

        public bool IsFirmwareUpdateComplete() {
            return fwComplete;
        }

        public void setFirmwareUpdateDone() {
            fwInProgress = false;
        }

        public bool IsFirmwareUpdateError() {
            return "" != fwError;
        }

        public String getFirmwareUpdateError() {
            return fwError;
        }

        public int getFirmwareUpdatePercentage() {
            return fwPercentage;
        }
    }
}
