/*
 * A WPF window for configuring a knock-sensing device over a serial port and showing its live
 * knock signal. Clicking Connect pings the device, reads its stored settings into the controls and
 * starts knock level reporting. Clicking Connect again writes those settings back and closes the
 * port. Each setting button sends one change through the shared Hardware object and keeps a local
 * copy in ui_config. A 113 ms timer polls Hardware on its own thread and posts graph, bar and
 * firmware progress updates to the UI thread through the Dispatcher; Hardware methods return 1 for
 * failure and 0 for success.
 */
using System;
using System.Linq;
using System.IO;
using System.Timers;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace KnockCFG
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The single Hardware instance shared by every handler and by the timer callback; it is
        /// created in Window_Loaded, not in the constructor.
        /// </summary>
        public Hardware hw = null;
        private String s_comport;
        /// <summary>
        /// Static, so the shutdown work in Window_Closed runs at most once per process.
        /// </summary>
        private static bool _flag_closing = false;
        /// <summary>
        /// Kept in a field so the firmware worker started by btn_Firmware_Click stays referenced
        /// while it runs.
        /// </summary>
        private static BackgroundWorker bw;
        public String infoMessage = "";


        	/// <summary>
        	/// Fires every 113 ms on a thread-pool thread, so its handler must not touch controls
        	/// directly.
        	/// </summary>
        	private System.Timers.Timer timer = new System.Timers.Timer(113f);

        /// <summary>
        /// The window's copy of the device settings, used to bound and step the up/down buttons and
        /// to render their labels.
        /// </summary>
        struct Config {
	        public int KnockWindowType;
	        public int KnockWindow;
	        public int KnockChannel;
	        public int KnockFrequency;
	        public int KnockVolume;
	        public int NoiseReduction;
	        public float KnockGain;
	        public String KnockGainClickName;
	        public int KnockGainClickCount;
	    };

	    /// <summary>
	    /// Filled with defaults in Window_Loaded and overwritten from the device by
	    /// updateUIfromEEPROM after a successful connect.
	    /// </summary>
	    private Config ui_config;

        public MainWindow()
        {
            this.InitializeComponent();
            // The graph is set up once here, and each timer tick then only replaces its curve.
            createLineGraph(this.graphControl);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // FileMode.Create truncates any previous debug.log in the working directory on every
            // start.
            System.IO.FileStream r = new System.IO.FileStream("debug.log", System.IO.FileMode.Create);
			// AutoFlush makes each Console write reach the log right away, so the log is complete
			// even if the process ends abruptly.
			Console.SetOut(new System.IO.StreamWriter(r) { AutoFlush = true });

            timer.Elapsed += new ElapsedEventHandler(this.timer_updateGraph);
            timer.Enabled = true;
            timer.Start();

            // Each handler and the timer callback call through this instance.
            this.hw = new Hardware();
            // Defaults shown until a device is read: channel 10, frequency index 40 (the "6.64"
            // label), window 33 %, volume 100 and gain 0.3, which displays as 3.33.
            this.ui_config.KnockChannel = 0xA; //10
            this.ui_config.KnockFrequency = 0x28; //40
            this.ui_config.KnockWindow = 33;
            this.ui_config.KnockVolume = 100;
            this.ui_config.KnockGain = 0.3f;
            this.ui_config.KnockGainClickName = "";
            this.ui_config.KnockGainClickCount = 0;
            this.ui_config.NoiseReduction = 0;

            // PopulateComPortList always leaves at least one entry, either a real port or "NONE",
            // so index 0 is always valid.
            this.PopulateComPortList();
            this.cbx_ComPort.SelectedIndex = 0;
            // The "NONE" placeholder means no port exists, so no port name is given to Hardware.
            if ("NONE" != ((String)this.cbx_ComPort.SelectedValue))
            {
                this.hw.setPortName((String)this.cbx_ComPort.SelectedValue);
                this.s_comport = (String)this.cbx_ComPort.SelectedValue;
            }

            // The firmware button is enabled only when the update image exists in the working
            // directory.
            if (System.IO.File.Exists("knockdefender.bin"))
            {
                this.btn_Firmware.IsEnabled = true;
            }
        }

        /* create the Knock Signal line graph */
        private void createLineGraph(ZedGraph.ZedGraphControl zg1) {
	        // Sets titles, fixed axis ranges (X 0 to 5, Y 0 to 100), dashed grids and a gradient
	        // fill; zoom is off so these ranges stay fixed.
	        ZedGraph.GraphPane g1 = zg1.GraphPane;

            g1.Title.Text = "Knock Signal";
	        
	        zg1.IsEnableHZoom = false;
            zg1.IsEnableVZoom = false;

 	        g1.XAxis.Title.Text = "Knock level";
	        g1.XAxis.Title.IsVisible = false;
	        g1.XAxis.MajorTic.Size = 2;
	        g1.XAxis.MajorGrid.IsVisible = true;
	        g1.XAxis.MajorGrid.DashOff = 3;
	        g1.XAxis.Scale.MajorStep = 1;
	        g1.XAxis.Scale.MajorStepAuto = true;
	        g1.XAxis.Scale.Min = 0;
            g1.XAxis.Scale.Max = 5;
	        g1.XAxis.CrossAuto = true;
	        g1.YAxis.Title.Text = "Time (S)";
	        g1.YAxis.Title.IsVisible = false;
            g1.YAxis.MajorGrid.IsVisible = true;
	        g1.YAxis.MajorGrid.DashOff = 3;
	        g1.YAxis.Scale.Max = 100;
	        g1.YAxis.Scale.Min = 0;

            // The chart fill is a white to light yellow gradient at 45 degrees.
            g1.Chart.Fill = new ZedGraph.Fill(System.Drawing.Color.White, System.Drawing.Color.LightGoldenrodYellow, 45.0F);
	        g1.AxisChange();
	        zg1.AxisChange();
	        zg1.Invalidate();
	        zg1.Refresh();
        }

        /// <summary>
        /// An empty time list leaves the previous curve on screen. Otherwise the curve is replaced
        /// each tick, not appended. It is called from the timer thread, so the drawing is posted to
        /// the UI thread.
        /// </summary>
        public void updateLineGraph(ZedGraph.ZedGraphControl zg1, double[] graphTime, double[] graphKnock)
        {
            // The pane is read here but only changed inside the posted delegate on the UI thread.
            ZedGraph.GraphPane myPane = zg1.GraphPane;

	        if (0 >= graphTime.Length)
            {
                hw.DEBUG("graphTime.Length <= 0");
                return;
            }

            // The arrays are captured by the delegate and read later on the UI thread, after this
            // method has already returned.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate
            {
	            myPane.CurveList.Clear();
                ZedGraph.PointPairList list1 = new ZedGraph.PointPairList(graphTime, graphKnock); 

	            // The curve has no legend label and uses blue circle markers joined by a 1 px
	            // line.
	            ZedGraph.LineItem vLineItem = myPane.AddCurve("", list1, System.Drawing.Color.Blue, ZedGraph.SymbolType.Circle);
	            vLineItem.Line.Width = 1.0F;

	            zg1.AxisChange();
	            zg1.Invalidate();
                zg1.Refresh();

                return null;
            }), null);
        }

        /// <summary>
        /// Posted to the UI thread, it shows the update error, the completion message or the
        /// current percentage, in that order of priority.
        /// </summary>
        public void updateFirmwareUpdateProgress() {
	        this.lbl_Status.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate {
		        // On error or completion the port is closed, and setConnectStatus(1) then resets
		        // the Connect button because the port is no longer open.
		        if (hw.IsFirmwareUpdateError()) {
			        this.lbl_Status.Content = hw.getFirmwareUpdateError();

			        hw.CloseSerialPort();
			        setConnectStatus(1);

			        return null;
		        }

		        if (hw.IsFirmwareUpdateComplete()) {
                    // The button stays disabled after a completed update, so it cannot be run
                    // again in this session.
                    this.btn_Firmware.IsEnabled = false;
			        this.lbl_Status.Content = "Firmware Update COMPLETED!";

			        hw.CloseSerialPort();
			        setConnectStatus(1);

			        return null;
		        }

		        this.lbl_Status.Content = "Firmware Update: " + (hw.getFirmwareUpdatePercentage()).ToString() + "%";

		        return null;
	        }), null);
        }

        /// <summary>
        /// Maps a level of 0 to 100 onto the bar's top edge and opacity; for example 50 gives y1 =
        /// 260 − 115 = 145, and 100 gives 30.
        /// </summary>
        public void updateBarGraph(int i)
        {
	        // [0,100], bottom 260, max height 230
	        if (666 == i)
	        {
                // The value 666 is replaced with a random level from 0 to 99, because Next's upper
                // bound is exclusive.
                System.Random r = new System.Random();
		        i = r.Next(0, 100);
	        }

	        // Integer arithmetic is used, so the height truncates; for example 33 gives 230*33/100
	        // = 75, so y1 = 185.
	        int y1 = 260 - ((230 * i) / 100);

	        // The opacity runs from 0.01 at level 0 to 1.0 at level 99.
	        double o = (i + 1) / 100.0f; //.01 .. 1.0
            // Posted to the UI thread because this runs from the timer thread; exceptions inside
            // the delegate are only logged.
            this.line_KnockLevel.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate
            {
                try
                {
                    this.line_KnockLevel.Opacity = o;
                    this.line_KnockLevel.Y1 = y1;
                    // The level is padded to two digits, so 7 shows as "07".
                    this.lbl_KnockLevelNumber.Content = i.ToString().PadLeft(2, '0');
                }
                catch (Exception ee)
                {
                    hw.DEBUG("exception: "+ee.Message);
                }

                return null;
            }), null);
        }

        /// <summary>
        /// Toggles the connection: an open port is saved and closed; otherwise the port is
        /// configured, opened, pinged, read, shown and set to stream knock levels.
        /// </summary>
        private void btn_Connect_Click(object sender, RoutedEventArgs e)
        {
	        int ret = 0;

	        if ("NONE" == (String)this.cbx_ComPort.SelectedValue) {
                    MessageBox.Show("Please select hardware device COM port.");
		    return;
	        }

	        // Reporting stops before the settings are written to EEPROM, then the port is closed.
	        if (hw.IsOpen()) { // close port
		        hw.stopKnockLevelHandler();
		        // If the EEPROM write fails, the method returns early and leaves the port open.
		        ret = hw.configWriteEEPROM();
		        this.setConnectStatus(1);
		        if (1 == ret) {
			        hw.DEBUG("btn_Connect_Click: configWriteEEPROM failed.");
			        return;
		        }
        		
		        hw.DEBUG("btn_Connect_Click: called configWriteEEPROM.");
        		
		        hw.CloseSerialPort();

		        this.btn_Connect.Content = "CONNECT";
		        this.btn_Connect.Background = getGrayColor();
		        return;
	        }

	        // open port
	        try
	        {
		        // Configuring the port is the only step that throws; the later failures are
		        // reported through return values or IsOpen.
		        hw.ConfigureSerialPort();
	        } catch (Exception excep) {
		        this.lbl_Status.Content = "ERROR: could not open " + hw.getPortName();
		        hw.DEBUG("ERROR: 1: could not open serial port " + hw.getPortName()); 
		        if ("ONLINE" == (String)this.btn_Connect.Content) {
			        this.btn_Connect.Content = "CONNECT";
			        this.btn_Connect.Background = getRedColor();
			        hw.CloseSerialPort();
		        }
		        return;
	        }

	        hw.OpenSerialPort();

	        if (!hw.IsOpen()) {
		        hw.DEBUG("ERROR: could not open serial port " + hw.getPortName()); 
		        System.Windows.MessageBox.Show("ERROR: 2: could not open serial port " + hw.getPortName()); 
		        if ("ONLINE" == (String)this.btn_Connect.Content) {
			        this.btn_Connect.Content = "CONNECT";
			        this.btn_Connect.Background = getGrayColor();
		        }
		        return;
	        }

	        // ping device with retry as it might be in knock reporting mode.
	        int j = 0;
	        // Two pings in total: the first failure makes j 1 and retries, and the second makes j
	        // 2 and gives up.
	        while (0 != hw.PingDevice()) {
		        this.btn_Connect.Content = "CONNECT";
		        this.btn_Connect.Background = getGrayColor();
		        j++;
		        if (j > 1) {
			        this.lbl_Status.Content = "ERROR: " + hw.getPortName() + " not responding.";
			        hw.DEBUG("ERROR: Device " + hw.getPortName() + " is not responding.");
			        System.Windows.MessageBox.Show("ERROR: Device " + hw.getPortName() + " is not responding.");
			        hw.CloseSerialPort();
			        return;
		        }
		        hw.DEBUG("btn_Connect_Click(): ping device failed. trying again.");
	        }

	        // read config from device
	        ret = hw.readConfigFromDevice();
	        if (1 == ret) {
		        this.lbl_Status.Content = "ERROR: read config failed.";
		        hw.DEBUG("ERROR: read config from device failed.");
		        hw.CloseSerialPort();
		        return;
	        }

	        // update UI for config
	        this.btn_Connect.Content = "ONLINE";
	        this.btn_Connect.Background = System.Windows.Media.Brushes.LightGreen;
	        this.lbl_Status.Content = "";
	        // Called only after a successful read, so the controls reflect the device and not the
	        // defaults.
	        updateUIfromEEPROM();

	        // start knock level reading
	        ret = hw.startKnockLevelHandler();
	        if (1 == ret) {
		        this.lbl_Status.Content = "ERROR: start knock level reading FAILED.";
		        hw.DEBUG("ERROR: start Knock Level reading failed.");
		        hw.CloseSerialPort();
		        return;
	        }

	        // Clears old samples so the graph starts from fresh data after connecting.
	        hw.clearKnockLevelList();
        }

        /// <summary>
        /// HKS sends 0 and Normal sends 1; only HKS enables the knock window step buttons and
        /// labels.
        /// </summary>
        private void btn_KnockWindowType_Click(object sender, RoutedEventArgs e)
        {
		    System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
		    int v = 0;
		    if ("btn_KnockWindowTypeHKS" == self.Name) {
			    v = 0;
		    }else{
			    v = 1;
		    }

		    hw.DEBUG("KnockWindowType_Click: "+self.Name);

		    System.Windows.Media.SolidColorBrush c = System.Windows.Media.Brushes.LightGreen; // LightBlue = error
		    // Starting at 1 means that with the port closed the selected button turns LightBlue,
		    // marking the change as not applied.
		    int ret = 1;
		    if (hw.IsOpen()) {
			    ret = hw.configKnockWindowType(v);
			    // On success setConnectStatus(0) restarts knock level reporting.
			    this.setConnectStatus(ret);
		    }
		    if (1 == ret) {
			    c = Brushes.LightBlue;
		    }

		    if ("btn_KnockWindowTypeHKS" == self.Name) {
			    btn_KnockWindowTypeHKS.Background = c;
			    btn_KnockWindowTypeNormal.Background = getGrayColor();
			    btn_KnockWindowUp.IsEnabled = true;
			    btn_KnockWindowDown.IsEnabled = true;
			    lbl_KnockWindow.IsEnabled = true;
			    lbl_KnockWindowValue.IsEnabled = true;
		    } else {
			    btn_KnockWindowTypeNormal.Background = c;
			    btn_KnockWindowTypeHKS.Background = getGrayColor();
			    btn_KnockWindowUp.IsEnabled = false;
			    btn_KnockWindowDown.IsEnabled = false;
			    lbl_KnockWindow.IsEnabled = false;
			    lbl_KnockWindowValue.IsEnabled = false;
		    }
	    }

        /// <summary>
        /// Steps the knock window by 1 within 10 to 90 %; at a bound the click does nothing.
        /// </summary>
        private void btn_KnockWindow_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
	        hw.DEBUG("KnockWindow_Click: "+self.Name);

	        int ui_knock_window = ui_config.KnockWindow;
	        int ret = 0;
	        if ("btn_KnockWindowDown" == self.Name) {
		        if (10 == ui_config.KnockWindow) {
			        return;
		        }
		        ui_knock_window-=1;
	        }

	        if ("btn_KnockWindowUp" == self.Name) {
		        if (90 == ui_config.KnockWindow) {
			        return;
		        }
		        ui_knock_window+=1;
	        }

	        // With the port closed, ret stays 0, so the change is kept locally and shown without
	        // reaching the device.
	        if (hw.IsOpen()) {
		        ret = hw.configKnockWindow(ui_knock_window);
                this.setConnectStatus(ret);
		        if (1 == ret) {
			        return;
		        }
	        }

	        // Shown as a two-digit percent, for example 9 as "09 %".
	        this.lbl_KnockWindowValue.Content = Convert.ToString(ui_knock_window, 10).PadLeft(2, '0')+" %";
	        // ui_config is updated only after the device accepted the value, or when no device is
	        // connected.
	        this.ui_config.KnockWindow = ui_knock_window;
        }

        /// <summary>
        /// Channel 1 sends 10, and any other sender sends 1; this matches how updateUIfromEEPROM
        /// treats 10 as channel 1.
        /// </summary>
        private void btn_KnockChannel_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
		    int v = 0;
		    if ("btn_KnockChannel1" == self.Name) {
			    v = 10;
		    }else{
			    v = 1;
		    }

		    hw.DEBUG("KnockChannel_Click: "+self.Name);

		    System.Windows.Media.SolidColorBrush c = System.Windows.Media.Brushes.LightGreen; // LightBlue = error
		    int ret = 1;
		    if (hw.IsOpen()) {
			    ret = hw.configKnockChannel(v);
			    this.setConnectStatus(ret);
		    }
		    if (1 == ret) {
			    c = Brushes.LightBlue;
		    }

		    if ("btn_KnockChannel1" == self.Name) {
			    btn_KnockChannel1.Background = c;
			    btn_KnockChannel2.Background = getGrayColor();
		    } else {
			    btn_KnockChannel2.Background = c;
			    btn_KnockChannel1.Background = getGrayColor();
		    }
        }

        /// <summary>
        /// Steps the frequency index by 1 within 0 to 63, the range of getFrequencyNameByIndex's
        /// table.
        /// </summary>
        private void btn_KnockFrequency_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
	        hw.DEBUG("KnockChannel_Click: "+self.Name);

	        int ui_knock_frequency = this.ui_config.KnockFrequency;
	        int ret = 0;
	        if ("btn_KnockFrequencyDown" == self.Name) {
		        if (0 == this.ui_config.KnockFrequency) {
			        return;
		        }
		        ui_knock_frequency-=1;
	        }

	        if ("btn_KnockFrequencyUp" == self.Name) {
		        if (63 == this.ui_config.KnockFrequency) {
			        return;
		        }
		        ui_knock_frequency+=1;
	        }

	        if (hw.IsOpen()) {
		        ret = hw.configKnockFrequency(ui_knock_frequency);
		        this.setConnectStatus(ret);
		        if (1 == ret) {
			        return;
		        }
	        }

	        String s = getFrequencyNameByIndex(ui_knock_frequency);
	        this.lbl_KnockFrequencyValue.Content = s + " kHz";
	        this.ui_config.KnockFrequency = ui_knock_frequency;
        }

        /// <summary>
        /// Holds v as the inverse of the shown gain: Down raises v by 5 % and Up lowers it by 5 %,
        /// and the device is sent a step of +5 or −5.
        /// </summary>
        private void btn_KnockGain_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
	        hw.DEBUG("KnockGain_Click: "+self.Name);
        	
	        int ret = 0;
	        float v; //knock gain

		    v = ui_config.KnockGain;
		    int c = 0;
		    if ("btn_KnockGainDown" == self.Name) {
			    // Down is refused once v is above 10, a shown gain below 0.10, and Up once v is
			    // below 0.02, a shown gain above 50.
			    if (ui_config.KnockGain > 10.0f) {
				    return;
			    }
			    c = 5;
			    v *= 1.05f;
		    }

		    if ("btn_KnockGainUp"== self.Name) {
			    if (ui_config.KnockGain < 0.02f) {
				    return;
			    }
			    c = -5;
			    v *= 0.95f;
		    }

	        if (hw.IsOpen()) {
		        // Only the step is sent; a sender matching neither name sends 0 and leaves v
		        // unchanged.
		        ret = hw.configKnockGain(c);
		        this.setConnectStatus(ret);
		        if (1 == ret) {
			        return;
		        }
	        }

	        // For example v = 0.3 shows "3.33", and after Down v = 0.315 shows "3.17".
	        this.lbl_KnockGainValue.Content = (1.0f / v).ToString("0.00");
	        ui_config.KnockGain = v;
        }

        /// <summary>
        /// Steps the volume within 0 to 255, by 10 away from the ends and by 1 near them.
        /// </summary>
        private void btn_KnockVolume_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
	        hw.DEBUG("KnockVolume_Click: "+self.Name);

	        int ret = 0;
	        double v;
	        int i = this.ui_config.KnockVolume;
	        
            this.hw.DEBUG("i == ui_config.KnockVolume == " + i.ToString("0"));	

	        if ("btn_KnockVolumeDown" == self.Name) {
		        if (0 == this.ui_config.KnockVolume) {
			        return;
		        }

		        // For example 100 goes down to 90, but 10 goes down to 9, because only values
		        // above 10 step by 10.
		        if(i > 10) {
			        i-=10;
		        }else{
			        i-=1;
		        }
	        }

	        if ("btn_KnockVolumeUp" == self.Name) {
		        if (255 == this.ui_config.KnockVolume) {
			        return;
		        }
		        // For example 240 goes up to 250, and 250 then goes up by 1 at a time to 255.
		        if(i < 245) {
			        i+=10;
		        }else{
			        i+=1;
		        }
	        }

	        if (hw.IsOpen()) {
		        ret = hw.configKnockVolume(i);
		        this.setConnectStatus(ret);
		        if (1 == ret) {
			        return;
		        }
	        }

	        // Shown as (i+1)/256 in percent, so 255 shows "100.0%" and 100 shows "39.5%".
	        v = (100*(i+1))/256.0;
	        this.lbl_KnockVolumeValue.Content = v.ToString("0.0")+"%";
	        ui_config.KnockVolume = i;
        }

        /// <summary>
        /// ON sends 1 and OFF sends 0; like the other toggles, it shows LightBlue when the port is
        /// closed or the write fails.
        /// </summary>
        private void btn_NoiseReduction_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Control self = (System.Windows.Controls.Control)sender;
		    int v = 0;
		    if ("btn_NoiseReductionON" == self.Name) {
			    v = 1;
		    }else{
			    v = 0;
		    }

		    hw.DEBUG("NoiseReduction_Click: "+self.Name);

		    System.Windows.Media.SolidColorBrush c = System.Windows.Media.Brushes.LightGreen; // LightBlue = error
		    int ret = 1;
		    if (hw.IsOpen()) {
			    ret = hw.configNoiseReduction(v);
			    this.setConnectStatus(ret);
		    }
		    if (1 == ret) {
			    c = Brushes.LightBlue;
		    }

		    if ("btn_NoiseReductionON" == self.Name) {
			    btn_NoiseReductionON.Background = c;
			    btn_NoiseReductionOFF.Background = getGrayColor();
		    } else {
			    btn_NoiseReductionOFF.Background = c;
			    btn_NoiseReductionON.Background = getGrayColor();
		    }
        }

        /// <summary>
        /// Rebuilds the list from Hardware's port names and adds "NONE" when there are none, so the
        /// Connect handler can test for it.
        /// </summary>
        private void PopulateComPortList()
        {
            cbx_ComPort.Items.Clear();
            foreach (string s in hw.ListComPorts())
            {
                cbx_ComPort.Items.Add(s);
            }

            if (0 == cbx_ComPort.Items.Count)
                cbx_ComPort.Items.Add("NONE");
        }

        /// <summary>
        /// Timer callback on a pool thread: it resets the UI once after the port closes, reports
        /// firmware progress during an update, and otherwise redraws the graph and bar.
        /// </summary>
        private void timer_updateGraph(object sender, EventArgs e) {
	        if (!hw.IsOpen()) {
		        //reset controls to non online mode, so all configuration can be made
		        if (true==hw._knockloop) {
			        hw._knockloop = false;
			        // setConnectStatus changes the Connect button, so it is posted to the UI thread
			        this.btn_Connect.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(delegate {
				        setConnectStatus(1);
				        return null;
			        }), null);
		        }
		        return;
	        }

	        // During a firmware update the knock graph is not drawn; only the progress label is
	        // updated.
	        if (hw.IsFirmwareUpdateInProgress()) {
		        // Marking the update done before posting lets updateFirmwareUpdateProgress show
		        // the completion message.
		        if (hw.IsFirmwareUpdateComplete()) {
			        hw.setFirmwareUpdateDone();
		        }
        		
		        updateFirmwareUpdateProgress();
		        return;
	        }
        	
	        double[] timeList = hw.getTimeList();
	        double[] knockList = hw.getValueList();
	        // A return of 0 means there is no valid sample set this tick, so the previous graph
	        // stays.
	        if (0 == hw.isValidKnockValueList()) {
		        return;
	        }

	        updateLineGraph(graphControl, timeList, knockList);

	        int knockLevel = hw.getKnockLevelNumber();
	        updateBarGraph(knockLevel);
        }

        /// <summary>
        /// Each call returns a new light gray brush used for unselected or offline buttons.
        /// </summary>
        private SolidColorBrush getGrayColor() {
	        return new SolidColorBrush() {
		        Color = Color.FromArgb(255, 240, 240, 240)
	        };
        }

        /// <summary>
        /// A new half-transparent red brush, used only when the port cannot be configured while the
        /// button shows ONLINE.
        /// </summary>
        private SolidColorBrush getRedColor() {
	        return new SolidColorBrush() {
		        Color = Color.FromArgb(170, 255, 0, 0)
	        };
        }

        /// <summary>
        /// Opening the list closes any open port first, so the port names can be rebuilt and
        /// changed without a live connection.
        /// </summary>
        private void cbx_ComPort_DropDownOpened(object sender, EventArgs e)
        {
            if (hw.IsOpen())
            {
                hw.stopKnockLevelHandler();
                hw.CloseSerialPort();
                btn_Connect.Content = "CONNECT";
                btn_Connect.Background = getGrayColor();
            }

            PopulateComPortList();
        }

        /// <summary>
        /// If the list closes with nothing selected, index 0 is selected; "NONE" leaves Hardware's
        /// port name unchanged.
        /// </summary>
        private void cbx_ComPort_DropDownClosed(object sender, EventArgs e)
        {
            if (null == cbx_ComPort.SelectedValue)
                cbx_ComPort.SelectedIndex = 0;

            if (((String)cbx_ComPort.SelectedValue) == "NONE")
            {
                return;
            }

                hw.setPortName((String)cbx_ComPort.SelectedValue);
        }

        /// <summary>
        /// Runs hw.performFirmwareUpdate on a BackgroundWorker thread; the timer then polls the
        /// update state and shows progress.
        /// </summary>
        private void btn_Firmware_Click(object sender, RoutedEventArgs e)
        {
	        int ret = 0;

	        // Any nonzero result stops the update before a worker is created.
	        ret = hw.initFirmwareUpdate();
	        if (0 != ret) {
                MessageBox.Show("ERROR: Initialisation of Firmware update FAILED.");        
		        return;
	        }

	        // start BackgroudWorker
	        bw = new BackgroundWorker();
	        bw.WorkerReportsProgress = true;
	        bw.WorkerSupportsCancellation = true;
	        bw.DoWork += new DoWorkEventHandler(hw.performFirmwareUpdate);
	        bw.RunWorkerAsync();
        }


        /// <summary>
        /// Stops reporting and closes the port once, logs the result, then ends the whole
        /// application.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
	        if (_flag_closing) {
		        return;
	        }
	        _flag_closing = true;
            hw.stopKnockLevelHandler();
            int ret = hw.CloseSerialPort();
            if (1 == ret)
            {
                hw.DEBUG("ERROR: could not close com port.");
                MessageBox.Show("ERROR: could not close com port.");
            }
            
	        hw.DEBUG("Closed app.");
            Application.Current.Shutdown();
        }

        private void btn_About_Click(object sender, RoutedEventArgs e)
        {
            // The window is shown first and then given the firmware, hardware and serial number
            // strings from Hardware.
            About aboutWin = new About();
            aboutWin.Show();
            aboutWin.update_About_FirmwareVersion(hw.getVersion("Firmware"));
            aboutWin.update_About_HardwareVersion(hw.getVersion("Hardware"));
            aboutWin.update_About_SerialNumber(hw.getVersion("SerialNo"));
        }

        /// <summary>
        /// A result of 0 restarts knock level reporting; whatever the result, the button goes back
        /// to CONNECT whenever the port is closed.
        /// </summary>
        public void setConnectStatus(int error) {
	        if (0 == error) {
		        hw.startKnockLevelHandler();
	        }

	        if (!hw.IsOpen()) {
		        this.btn_Connect.Content = "CONNECT";
		        this.btn_Connect.Background = getGrayColor();
	        }
        }

        /// <summary>
        /// Applies each setting read from the device to the buttons, labels and ui_config; a result
        /// of -1 means the value is unavailable, and that control is left as it was.
        /// </summary>
        private void updateUIfromEEPROM() {
	        hw.DEBUG("UpdateUIfromEEPROM();");

	        System.Windows.Media.SolidColorBrush s_c = Brushes.LightGreen;

	        int v = hw.getConfigByName("KnockChannel");
	        if (-1 != v) {
		        // Only 10 selects channel 1; any other value selects channel 2.
		        if (10 == v) {
			        btn_KnockChannel1.Background = s_c;
			        btn_KnockChannel2.Background = getGrayColor();
			        ui_config.KnockChannel = v;
		        }else{
			        btn_KnockChannel2.Background = s_c;
			        btn_KnockChannel1.Background = getGrayColor();
			        ui_config.KnockChannel = v;
		        }
	        }

	        v = hw.getConfigByName("KnockWindow");
	        if (-1 != v) {
		        hw.DEBUG("Updating UI for Knock Window Length. v == "+v);
		        this.lbl_KnockWindowValue.Content = v.ToString().PadLeft(2, '0')+" %";
		        ui_config.KnockWindow = v;
	        }

	        v = hw.getConfigByName("KnockFrequency");
	        if (-1 != v) {
		        hw.DEBUG("Updating UI for Knock Frequency. v == "+v);
		        String s = getFrequencyNameByIndex(v);
		        this.lbl_KnockFrequencyValue.Content = s+" kHz";
		        ui_config.KnockFrequency = v;
	        }

	        v = hw.getConfigByName("KnockWindowType");
	        if (-1 != v) {
		        String wt = (1 == v) ? "Normal" : "HKS";
		        hw.DEBUG("Updating UI for Knock Window Type. v == "+wt);
		        // 0 selects HKS and enables the window length controls; any other value selects
		        // Normal and disables them.
		        if (0 == v) {
			        btn_KnockWindowTypeHKS.Background = s_c;
			        btn_KnockWindowTypeNormal.Background = getGrayColor();
			        btn_KnockWindowUp.IsEnabled = true;
			        btn_KnockWindowDown.IsEnabled = true;
			        lbl_KnockWindow.IsEnabled = true;
			        lbl_KnockWindowValue.IsEnabled = true;
		        } else {
			        btn_KnockWindowTypeNormal.Background = s_c;
			        btn_KnockWindowTypeHKS.Background = getGrayColor();
			        btn_KnockWindowUp.IsEnabled = false;
			        btn_KnockWindowDown.IsEnabled = false;
			        lbl_KnockWindowValue.IsEnabled = false;
			        lbl_KnockWindow.IsEnabled = false;
		        }
		        ui_config.KnockWindowType = v;
	        }

	        float f = hw.getConfigKnockGain();
	        // The gain is stored as its inverse, so f = 0.5 shows "2.00".
	        if ((-1.0f) != f) {
		        hw.DEBUG("Updating UI for Knock Gain v == "+f.ToString("0.00"));
		        this.lbl_KnockGainValue.Content = (1.0f/f).ToString("0.00");
		        ui_config.KnockGain = f;
	        }

	        // allow user to change Knock Volume only for hardware version B
	        if ("B" == hw.getVersion("Hardware")) {
		        this.lbl_KnockVolume.IsEnabled = true;
		        this.lbl_KnockVolumeValue.IsEnabled = true;
		        this.btn_KnockVolumeDown.IsEnabled = true;
		        this.btn_KnockVolumeUp.IsEnabled = true;

		        v = hw.getConfigByName("KnockVolume");
		        if (-1 != v) {
			        // Uses the same (v+1)/256 percent formula as btn_KnockVolume_Click.
			        this.lbl_KnockVolumeValue.Content = (100*(v+1)/256.0).ToString("0.0")+"%";
			        hw.DEBUG("Updating UI for Knock Volume. v == "+v+" == "+this.lbl_KnockVolumeValue.Content);
			        ui_config.KnockVolume = v;
		        }
	        }


	        // Noise reduction controls are enabled only when the firmware is not reported as old.
	        if (!hw.IsFirmwareOld()) {
		        this.lbl_NoiseReduction.IsEnabled = true;
		        this.btn_NoiseReductionON.IsEnabled = true;
		        this.btn_NoiseReductionOFF.IsEnabled = true;

		        v = hw.getConfigByName("NoiseReduction");
		        hw.DEBUG("Updating UI for NoiseReduction == "+v);
		        if (-1 != v) {
			        if (1 == v) {
				        btn_NoiseReductionON.Background = s_c;
				        btn_NoiseReductionOFF.Background = getGrayColor();
				        ui_config.NoiseReduction = v;
			        }else{
				        btn_NoiseReductionOFF.Background = s_c;
				        btn_NoiseReductionON.Background = getGrayColor();
				        ui_config.NoiseReduction = v;
			        }
		        }
	        }
        }

        /// <summary>
        /// Returns the kHz label for a frequency index; the table has 64 entries, so valid indexes
        /// are 0 to 63, and any other index throws IndexOutOfRangeException.
        /// </summary>
        private String getFrequencyNameByIndex(int i) {
	        String[] s = {"1.22", "1.26", "1.31", "1.35", "1.40", "1.45", 
					        "1.51", "1.57", "1.63", "1.71", "1.78", "1.87", 
					        "1.96", "2.07", "2.18", "2.31", "2.46", "2.54", 
					        "2.62", "2.71", "2.81", "2.92", "3.03", "3.15", 
					        "3.28", "3.43", "3.59", "3.76", "3.95", "4.16", 
					        "4.39", "4.66", "4.95", "5.12", "5.29", "5.48", 
					        "5.68", "5.90", "6.12", "6.37", "6.64", "6.94", 
					        "7.27", "7.63", "8.02", "8.46", "8.95", "9.50", 
					        "10.1", "10.5", "10.8", "11.2", "11.6", "12.1", 
					        "12.6", "13.1", "13.7", "14.4", "15.1", "15.8", 
					        "16.7", "17.7", "18.8", "20.0"};

	        return s[i];
        }
    }
}
