/*
 * Windows Forms front end that drives one PacketSender and one PacketReceiver from a Send tab and
 * a Receive tab. Each Start/Stop click validates its tab's inputs, starts or stops its engine, and
 * locks that tab's inputs and the tab strip while the engine runs. The engines raise per-packet
 * events that the form throttles to one refresh per 500 ms and marshals onto the UI thread, where
 * counters, rates and receive statistics are drawn into the status strip and read-only boxes.
 * Estimated IP and Ethernet bitrates are recomputed whenever payload size, delay or output
 * interface changes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Diagnostics;

namespace EthernetPacketGenerator
{
    /// <summary>
    /// Creates one sender and one receiver with the form and reuses them for every run, so their
    /// Running flags decide what each Start/Stop button does.
    /// </summary>
    public class EthernetPacketGeneratorForm : Form
    {
        /// <summary>
        /// Minimum gap between two receive-status refreshes; packets arriving inside the gap update
        /// no controls, which keeps high packet rates from flooding the UI thread.
        /// </summary>
        readonly private TimeSpan ReceiveUpdateInterval = new TimeSpan(0, 0, 0, 0, 500);
        /// <summary>
        /// Same throttle for the send side, measured against m_dtLastSendUpdate.
        /// </summary>
        readonly private TimeSpan SendUpdateInterval = new TimeSpan(0, 0, 0, 0, 500);

        private PacketSender m_jsSender = new PacketSender();
        private PacketReceiver m_jsReceiver = new PacketReceiver();
        /// <summary>
        /// Starts at MinValue so the first event always exceeds the interval and triggers a
        /// refresh; the Receive Start handler resets it to MinValue for the same reason.
        /// </summary>
        private DateTime m_dtLastReceiveUpdate = DateTime.MinValue;
        private DateTime m_dtLastSendUpdate = DateTime.MinValue;

        /// <summary>
        /// Subscribes once here, and the handlers stay attached across every run; each handler
        /// checks InvokeRequired before touching any control.
        /// </summary>
        public EthernetPacketGeneratorForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            //
            // Register to receive notification of events
            //
            m_jsSender.PacketSent += new PacketSentDelegate(PacketSender_PacketSent);
            m_jsSender.Stopped += new StoppedDelegate(PacketSender_Stopped);
            m_jsReceiver.PacketReceived += new PacketReceivedDelegate(PacketReceiver_PacketReceived);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; errorProvider belongs to it, while the
            // child controls are released by base.Dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the three tabs and the status strip and wires every event handler this class
        /// uses. The delay box's minimum is the decimal 0.1 (scale 1 in the flags word), so the
        /// division by the delay in CalculateOutgoingBitrates never sees zero. Payload size is held
        /// between 36 and 65535, and both ports between 1 and 65535.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.sendingTabPage = new System.Windows.Forms.TabPage();
            this.label3 = new System.Windows.Forms.Label();
            this.outgoingEthernetBitrateLabel = new System.Windows.Forms.Label();
            this.outgoingEthernetBitrateTextbox = new System.Windows.Forms.TextBox();
            this.label20 = new System.Windows.Forms.Label();
            this.mtuTextbox = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.outputDeviceBox = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.outgoingBitrateUnitsLabel = new System.Windows.Forms.Label();
            this.outgoingBitrateTextbox = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.sendStartStopButton = new System.Windows.Forms.Button();
            this.nudTargetPort = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.nudInterpacketDelay = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.nudFullPacketSize = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.txtTargetIp = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.receivingTabPage = new System.Windows.Forms.TabPage();
            this.lostPercentageBox = new System.Windows.Forms.TextBox();
            this.outOfOrderPercentageBox = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.lostPacketsBox = new System.Windows.Forms.TextBox();
            this.label23 = new System.Windows.Forms.Label();
            this.outOfOrderPacketsBox = new System.Windows.Forms.TextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.receivingIpAddressBox = new System.Windows.Forms.ComboBox();
            this.chkReceiveFromAnyIpAddress = new System.Windows.Forms.CheckBox();
            this.chkUseNominalArrivalTime = new System.Windows.Forms.CheckBox();
            this.label16 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.mapdvTextbox = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.mppdvTextbox = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.averageIntervalTextbox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.nudNominalArrivalTime = new System.Windows.Forms.NumericUpDown();
            this.receiveStartStopButton = new System.Windows.Forms.Button();
            this.nudListenPort = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.txtSourceIp = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.aboutTabPage = new System.Windows.Forms.TabPage();
            this.aboutHyperlink = new System.Windows.Forms.LinkLabel();
            this.label257 = new System.Windows.Forms.Label();
            this.aboutTitle = new System.Windows.Forms.Label();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.currentActionLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.packetCountLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.packetsPerSecondLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.bytesPerSecondLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.mainTabControl.SuspendLayout();
            this.sendingTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudTargetPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudInterpacketDelay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudFullPacketSize)).BeginInit();
            this.receivingTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudNominalArrivalTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudListenPort)).BeginInit();
            this.aboutTabPage.SuspendLayout();
            this.statusStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.sendingTabPage);
            this.mainTabControl.Controls.Add(this.receivingTabPage);
            this.mainTabControl.Controls.Add(this.aboutTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 0);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(605, 311);
            this.mainTabControl.TabIndex = 8;
            this.mainTabControl.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.mainTabControl_Selecting);
            // 
            // sendingTabPage
            // 
            this.sendingTabPage.Controls.Add(this.label3);
            this.sendingTabPage.Controls.Add(this.outgoingEthernetBitrateLabel);
            this.sendingTabPage.Controls.Add(this.outgoingEthernetBitrateTextbox);
            this.sendingTabPage.Controls.Add(this.label20);
            this.sendingTabPage.Controls.Add(this.mtuTextbox);
            this.sendingTabPage.Controls.Add(this.label10);
            this.sendingTabPage.Controls.Add(this.outputDeviceBox);
            this.sendingTabPage.Controls.Add(this.label18);
            this.sendingTabPage.Controls.Add(this.outgoingBitrateUnitsLabel);
            this.sendingTabPage.Controls.Add(this.outgoingBitrateTextbox);
            this.sendingTabPage.Controls.Add(this.label17);
            this.sendingTabPage.Controls.Add(this.sendStartStopButton);
            this.sendingTabPage.Controls.Add(this.nudTargetPort);
            this.sendingTabPage.Controls.Add(this.label6);
            this.sendingTabPage.Controls.Add(this.label5);
            this.sendingTabPage.Controls.Add(this.nudInterpacketDelay);
            this.sendingTabPage.Controls.Add(this.label4);
            this.sendingTabPage.Controls.Add(this.nudFullPacketSize);
            this.sendingTabPage.Controls.Add(this.label2);
            this.sendingTabPage.Controls.Add(this.txtTargetIp);
            this.sendingTabPage.Controls.Add(this.label1);
            this.sendingTabPage.Location = new System.Drawing.Point(4, 22);
            this.sendingTabPage.Name = "sendingTabPage";
            this.sendingTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.sendingTabPage.Size = new System.Drawing.Size(597, 285);
            this.sendingTabPage.TabIndex = 0;
            this.sendingTabPage.Text = "Send";
            this.sendingTabPage.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(327, 60);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(32, 13);
            this.label3.TabIndex = 36;
            this.label3.Text = "bytes";
            // 
            // outgoingEthernetBitrateLabel
            // 
            this.outgoingEthernetBitrateLabel.AutoSize = true;
            this.outgoingEthernetBitrateLabel.Location = new System.Drawing.Point(327, 139);
            this.outgoingEthernetBitrateLabel.Name = "outgoingEthernetBitrateLabel";
            this.outgoingEthernetBitrateLabel.Size = new System.Drawing.Size(43, 13);
            this.outgoingEthernetBitrateLabel.TabIndex = 35;
            this.outgoingEthernetBitrateLabel.Text = "KB/sec";
            // 
            // outgoingEthernetBitrateTextbox
            // 
            this.outgoingEthernetBitrateTextbox.Location = new System.Drawing.Point(195, 136);
            this.outgoingEthernetBitrateTextbox.Name = "outgoingEthernetBitrateTextbox";
            this.outgoingEthernetBitrateTextbox.ReadOnly = true;
            this.outgoingEthernetBitrateTextbox.Size = new System.Drawing.Size(126, 20);
            this.outgoingEthernetBitrateTextbox.TabIndex = 34;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(14, 139);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(175, 13);
            this.label20.TabIndex = 33;
            this.label20.Text = "Estimated outgoing Ethernet bitrate:";
            this.label20.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // mtuTextbox
            // 
            this.mtuTextbox.Location = new System.Drawing.Point(337, 187);
            this.mtuTextbox.Name = "mtuTextbox";
            this.mtuTextbox.ReadOnly = true;
            this.mtuTextbox.Size = new System.Drawing.Size(53, 20);
            this.mtuTextbox.TabIndex = 32;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(195, 190);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(136, 13);
            this.label10.TabIndex = 31;
            this.label10.Text = "MTU for selected interface:";
            // 
            // outputDeviceBox
            // 
            this.outputDeviceBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.outputDeviceBox.FormattingEnabled = true;
            this.outputDeviceBox.Location = new System.Drawing.Point(195, 162);
            this.outputDeviceBox.Name = "outputDeviceBox";
            this.outputDeviceBox.Size = new System.Drawing.Size(316, 21);
            this.outputDeviceBox.TabIndex = 30;
            this.outputDeviceBox.SelectedIndexChanged += new System.EventHandler(this.outputDeviceBox_SelectedIndexChanged);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label18.Location = new System.Drawing.Point(105, 165);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(84, 13);
            this.label18.TabIndex = 29;
            this.label18.Text = "Output Interface";
            this.label18.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // outgoingBitrateUnitsLabel
            // 
            this.outgoingBitrateUnitsLabel.AutoSize = true;
            this.outgoingBitrateUnitsLabel.Location = new System.Drawing.Point(327, 113);
            this.outgoingBitrateUnitsLabel.Name = "outgoingBitrateUnitsLabel";
            this.outgoingBitrateUnitsLabel.Size = new System.Drawing.Size(43, 13);
            this.outgoingBitrateUnitsLabel.TabIndex = 28;
            this.outgoingBitrateUnitsLabel.Text = "KB/sec";
            // 
            // outgoingBitrateTextbox
            // 
            this.outgoingBitrateTextbox.Location = new System.Drawing.Point(195, 110);
            this.outgoingBitrateTextbox.Name = "outgoingBitrateTextbox";
            this.outgoingBitrateTextbox.ReadOnly = true;
            this.outgoingBitrateTextbox.Size = new System.Drawing.Size(126, 20);
            this.outgoingBitrateTextbox.TabIndex = 27;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(44, 113);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(145, 13);
            this.label17.TabIndex = 26;
            this.label17.Text = "Estimated outgoing IP bitrate:";
            this.label17.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // sendStartStopButton
            // 
            this.sendStartStopButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.sendStartStopButton.Location = new System.Drawing.Point(514, 256);
            this.sendStartStopButton.Name = "sendStartStopButton";
            this.sendStartStopButton.Size = new System.Drawing.Size(75, 23);
            this.sendStartStopButton.TabIndex = 25;
            this.sendStartStopButton.Text = "Start";
            this.sendStartStopButton.UseVisualStyleBackColor = true;
            this.sendStartStopButton.Click += new System.EventHandler(this.sendStartStopButton_Click);
            // 
            // nudTargetPort
            // 
            this.nudTargetPort.Location = new System.Drawing.Point(195, 32);
            this.nudTargetPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudTargetPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudTargetPort.Name = "nudTargetPort";
            this.nudTargetPort.Size = new System.Drawing.Size(126, 20);
            this.nudTargetPort.TabIndex = 17;
            this.nudTargetPort.Value = new decimal(new int[] { 7050, 0, 0, 0 });
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(134, 34);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(55, 13);
            this.label6.TabIndex = 16;
            this.label6.Text = "UDP Port:";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(327, 86);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(63, 13);
            this.label5.TabIndex = 15;
            this.label5.Text = "milliseconds";
            // 
            // nudInterpacketDelay
            // 
            this.nudInterpacketDelay.DecimalPlaces = 1;
            this.nudInterpacketDelay.Location = new System.Drawing.Point(195, 84);
            this.nudInterpacketDelay.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            this.nudInterpacketDelay.Minimum = new decimal(new int[] { 1, 0, 0, 65536 });
            this.nudInterpacketDelay.Name = "nudInterpacketDelay";
            this.nudInterpacketDelay.Size = new System.Drawing.Size(126, 20);
            this.nudInterpacketDelay.TabIndex = 14;
            this.nudInterpacketDelay.Value = new decimal(new int[] { 1000, 0, 0, 0 });
            this.nudInterpacketDelay.ValueChanged += new System.EventHandler(this.nudInterpacketDelay_ValueChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(85, 86);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(104, 13);
            this.label4.TabIndex = 13;
            this.label4.Text = "IP interpacket delay:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // nudFullPacketSize
            // 
            this.nudFullPacketSize.Location = new System.Drawing.Point(195, 58);
            this.nudFullPacketSize.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudFullPacketSize.Minimum = new decimal(new int[] { 36, 0, 0, 0 });
            this.nudFullPacketSize.Name = "nudFullPacketSize";
            this.nudFullPacketSize.Size = new System.Drawing.Size(126, 20);
            this.nudFullPacketSize.TabIndex = 11;
            this.nudFullPacketSize.Value = new decimal(new int[] { 100, 0, 0, 0 });
            this.nudFullPacketSize.ValueChanged += new System.EventHandler(this.nudFullPacketSize_ValueChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(108, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(81, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "IP payload size:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtTargetIp
            // 
            this.txtTargetIp.Location = new System.Drawing.Point(195, 6);
            this.txtTargetIp.Name = "txtTargetIp";
            this.txtTargetIp.Size = new System.Drawing.Size(126, 20);
            this.txtTargetIp.TabIndex = 9;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(135, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(54, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Target IP:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // receivingTabPage
            // 
            this.receivingTabPage.Controls.Add(this.lostPercentageBox);
            this.receivingTabPage.Controls.Add(this.outOfOrderPercentageBox);
            this.receivingTabPage.Controls.Add(this.label21);
            this.receivingTabPage.Controls.Add(this.label22);
            this.receivingTabPage.Controls.Add(this.lostPacketsBox);
            this.receivingTabPage.Controls.Add(this.label23);
            this.receivingTabPage.Controls.Add(this.outOfOrderPacketsBox);
            this.receivingTabPage.Controls.Add(this.label24);
            this.receivingTabPage.Controls.Add(this.label19);
            this.receivingTabPage.Controls.Add(this.receivingIpAddressBox);
            this.receivingTabPage.Controls.Add(this.chkReceiveFromAnyIpAddress);
            this.receivingTabPage.Controls.Add(this.chkUseNominalArrivalTime);
            this.receivingTabPage.Controls.Add(this.label16);
            this.receivingTabPage.Controls.Add(this.label15);
            this.receivingTabPage.Controls.Add(this.label14);
            this.receivingTabPage.Controls.Add(this.mapdvTextbox);
            this.receivingTabPage.Controls.Add(this.label13);
            this.receivingTabPage.Controls.Add(this.mppdvTextbox);
            this.receivingTabPage.Controls.Add(this.label12);
            this.receivingTabPage.Controls.Add(this.averageIntervalTextbox);
            this.receivingTabPage.Controls.Add(this.label11);
            this.receivingTabPage.Controls.Add(this.label7);
            this.receivingTabPage.Controls.Add(this.nudNominalArrivalTime);
            this.receivingTabPage.Controls.Add(this.receiveStartStopButton);
            this.receivingTabPage.Controls.Add(this.nudListenPort);
            this.receivingTabPage.Controls.Add(this.label8);
            this.receivingTabPage.Controls.Add(this.txtSourceIp);
            this.receivingTabPage.Controls.Add(this.label9);
            this.receivingTabPage.Location = new System.Drawing.Point(4, 22);
            this.receivingTabPage.Name = "receivingTabPage";
            this.receivingTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.receivingTabPage.Size = new System.Drawing.Size(597, 285);
            this.receivingTabPage.TabIndex = 1;
            this.receivingTabPage.Text = "Receive";
            this.receivingTabPage.UseVisualStyleBackColor = true;
            // 
            // lostPercentageBox
            // 
            this.lostPercentageBox.Location = new System.Drawing.Point(289, 217);
            this.lostPercentageBox.Name = "lostPercentageBox";
            this.lostPercentageBox.ReadOnly = true;
            this.lostPercentageBox.Size = new System.Drawing.Size(47, 20);
            this.lostPercentageBox.TabIndex = 49;
            // 
            // outOfOrderPercentageBox
            // 
            this.outOfOrderPercentageBox.Location = new System.Drawing.Point(289, 191);
            this.outOfOrderPercentageBox.Name = "outOfOrderPercentageBox";
            this.outOfOrderPercentageBox.ReadOnly = true;
            this.outOfOrderPercentageBox.Size = new System.Drawing.Size(47, 20);
            this.outOfOrderPercentageBox.TabIndex = 48;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(342, 220);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(50, 13);
            this.label21.TabIndex = 47;
            this.label21.Text = "% of total";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(342, 194);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(50, 13);
            this.label22.TabIndex = 46;
            this.label22.Text = "% of total";
            // 
            // lostPacketsBox
            // 
            this.lostPacketsBox.Location = new System.Drawing.Point(210, 217);
            this.lostPacketsBox.Name = "lostPacketsBox";
            this.lostPacketsBox.ReadOnly = true;
            this.lostPacketsBox.Size = new System.Drawing.Size(73, 20);
            this.lostPacketsBox.TabIndex = 45;
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(136, 220);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(68, 13);
            this.label23.TabIndex = 44;
            this.label23.Text = "Packets lost:";
            this.label23.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // outOfOrderPacketsBox
            // 
            this.outOfOrderPacketsBox.Location = new System.Drawing.Point(210, 191);
            this.outOfOrderPacketsBox.Name = "outOfOrderPacketsBox";
            this.outOfOrderPacketsBox.ReadOnly = true;
            this.outOfOrderPacketsBox.Size = new System.Drawing.Size(73, 20);
            this.outOfOrderPacketsBox.TabIndex = 43;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(54, 194);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(150, 13);
            this.label24.TabIndex = 42;
            this.label24.Text = "Packets received out of order:";
            this.label24.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(153, 10);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(51, 13);
            this.label19.TabIndex = 41;
            this.label19.Text = "Listen IP:";
            // 
            // receivingIpAddressBox
            // 
            this.receivingIpAddressBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.receivingIpAddressBox.FormattingEnabled = true;
            this.receivingIpAddressBox.Location = new System.Drawing.Point(210, 7);
            this.receivingIpAddressBox.Name = "receivingIpAddressBox";
            this.receivingIpAddressBox.Size = new System.Drawing.Size(316, 21);
            this.receivingIpAddressBox.TabIndex = 40;
            // 
            // chkReceiveFromAnyIpAddress
            // 
            this.chkReceiveFromAnyIpAddress.AutoSize = true;
            this.chkReceiveFromAnyIpAddress.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.chkReceiveFromAnyIpAddress.Checked = true;
            this.chkReceiveFromAnyIpAddress.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkReceiveFromAnyIpAddress.Location = new System.Drawing.Point(161, 36);
            this.chkReceiveFromAnyIpAddress.Name = "chkReceiveFromAnyIpAddress";
            this.chkReceiveFromAnyIpAddress.Size = new System.Drawing.Size(43, 17);
            this.chkReceiveFromAnyIpAddress.TabIndex = 39;
            this.chkReceiveFromAnyIpAddress.Text = "any";
            this.chkReceiveFromAnyIpAddress.UseVisualStyleBackColor = true;
            this.chkReceiveFromAnyIpAddress.CheckedChanged += new System.EventHandler(this.chkReceiveFromAnyIpAddress_CheckedChanged);
            // 
            // chkUseNominalArrivalTime
            // 
            this.chkUseNominalArrivalTime.AutoSize = true;
            this.chkUseNominalArrivalTime.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.chkUseNominalArrivalTime.Location = new System.Drawing.Point(8, 87);
            this.chkUseNominalArrivalTime.Name = "chkUseNominalArrivalTime";
            this.chkUseNominalArrivalTime.Size = new System.Drawing.Size(196, 17);
            this.chkUseNominalArrivalTime.TabIndex = 38;
            this.chkUseNominalArrivalTime.Text = "Original interpacket delay is known?";
            this.chkUseNominalArrivalTime.UseVisualStyleBackColor = true;
            this.chkUseNominalArrivalTime.CheckedChanged += new System.EventHandler(this.chkUseNominalArrivalTime_CheckedChanged);
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(342, 168);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(63, 13);
            this.label16.TabIndex = 37;
            this.label16.Text = "milliseconds";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(342, 142);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(63, 13);
            this.label15.TabIndex = 36;
            this.label15.Text = "milliseconds";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(342, 116);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(63, 13);
            this.label14.TabIndex = 35;
            this.label14.Text = "milliseconds";
            // 
            // mapdvTextbox
            // 
            this.mapdvTextbox.Location = new System.Drawing.Point(210, 165);
            this.mapdvTextbox.Name = "mapdvTextbox";
            this.mapdvTextbox.ReadOnly = true;
            this.mapdvTextbox.Size = new System.Drawing.Size(126, 20);
            this.mapdvTextbox.TabIndex = 34;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(13, 168);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(191, 13);
            this.label13.TabIndex = 33;
            this.label13.Text = "Mean absolute delay variation (MADV):";
            this.label13.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // mppdvTextbox
            // 
            this.mppdvTextbox.Location = new System.Drawing.Point(210, 139);
            this.mppdvTextbox.Name = "mppdvTextbox";
            this.mppdvTextbox.ReadOnly = true;
            this.mppdvTextbox.Size = new System.Drawing.Size(126, 20);
            this.mppdvTextbox.TabIndex = 32;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(49, 142);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(155, 13);
            this.label12.TabIndex = 31;
            this.label12.Text = "Mean delay variation (MPPDV):";
            this.label12.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // averageIntervalTextbox
            // 
            this.averageIntervalTextbox.Location = new System.Drawing.Point(210, 113);
            this.averageIntervalTextbox.Name = "averageIntervalTextbox";
            this.averageIntervalTextbox.ReadOnly = true;
            this.averageIntervalTextbox.Size = new System.Drawing.Size(126, 20);
            this.averageIntervalTextbox.TabIndex = 30;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(70, 116);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(134, 13);
            this.label11.TabIndex = 29;
            this.label11.Text = "Average interpacket delay:";
            this.label11.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(342, 88);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(63, 13);
            this.label7.TabIndex = 28;
            this.label7.Text = "milliseconds";
            // 
            // nudNominalArrivalTime
            // 
            this.nudNominalArrivalTime.DecimalPlaces = 1;
            this.nudNominalArrivalTime.Location = new System.Drawing.Point(210, 86);
            this.nudNominalArrivalTime.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            this.nudNominalArrivalTime.Minimum = new decimal(new int[] { 1, 0, 0, 65536 });
            this.nudNominalArrivalTime.Name = "nudNominalArrivalTime";
            this.nudNominalArrivalTime.Size = new System.Drawing.Size(126, 20);
            this.nudNominalArrivalTime.TabIndex = 27;
            this.nudNominalArrivalTime.Value = new decimal(new int[] { 1000, 0, 0, 0 });
            // 
            // receiveStartStopButton
            // 
            this.receiveStartStopButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.receiveStartStopButton.Location = new System.Drawing.Point(514, 256);
            this.receiveStartStopButton.Name = "receiveStartStopButton";
            this.receiveStartStopButton.Size = new System.Drawing.Size(75, 23);
            this.receiveStartStopButton.TabIndex = 25;
            this.receiveStartStopButton.Text = "Start";
            this.receiveStartStopButton.UseVisualStyleBackColor = true;
            this.receiveStartStopButton.Click += new System.EventHandler(this.receiveStartStopButton_Click);
            // 
            // nudListenPort
            // 
            this.nudListenPort.Location = new System.Drawing.Point(210, 60);
            this.nudListenPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudListenPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudListenPort.Name = "nudListenPort";
            this.nudListenPort.Size = new System.Drawing.Size(126, 20);
            this.nudListenPort.TabIndex = 21;
            this.nudListenPort.Value = new decimal(new int[] { 7050, 0, 0, 0 });
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(175, 62);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(29, 13);
            this.label8.TabIndex = 20;
            this.label8.Text = "Port:";
            this.label8.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtSourceIp
            // 
            this.txtSourceIp.Location = new System.Drawing.Point(210, 34);
            this.txtSourceIp.Name = "txtSourceIp";
            this.txtSourceIp.Size = new System.Drawing.Size(126, 20);
            this.txtSourceIp.TabIndex = 19;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(98, 37);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(57, 13);
            this.label9.TabIndex = 18;
            this.label9.Text = "Source IP:";
            this.label9.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // aboutTabPage
            // 
            this.aboutTabPage.Controls.Add(this.aboutHyperlink);
            this.aboutTabPage.Controls.Add(this.label257);
            this.aboutTabPage.Controls.Add(this.aboutTitle);
            this.aboutTabPage.Location = new System.Drawing.Point(4, 22);
            this.aboutTabPage.Name = "aboutTabPage";
            this.aboutTabPage.Size = new System.Drawing.Size(597, 285);
            this.aboutTabPage.TabIndex = 2;
            this.aboutTabPage.Text = "About";
            this.aboutTabPage.UseVisualStyleBackColor = true;
            // 
            // aboutHyperlink
            // 
            this.aboutHyperlink.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.aboutHyperlink.Location = new System.Drawing.Point(48, 54);
            this.aboutHyperlink.Name = "aboutHyperlink";
            this.aboutHyperlink.Size = new System.Drawing.Size(304, 23);
            this.aboutHyperlink.TabIndex = 8;
            this.aboutHyperlink.TabStop = true;
            this.aboutHyperlink.Text = "www.toolmaker.example";
            this.aboutHyperlink.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.aboutHyperlink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.aboutHyperlink_LinkClicked);
            // 
            // label257
            // 
            this.label257.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label257.Location = new System.Drawing.Point(45, 36);
            this.label257.Name = "label257";
            this.label257.Size = new System.Drawing.Size(307, 18);
            this.label257.TabIndex = 7;
            this.label257.Text = "Copyright 2010 Example Tools, LLC";
            this.label257.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // aboutTitle
            // 
            this.aboutTitle.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.aboutTitle.Location = new System.Drawing.Point(45, 18);
            this.aboutTitle.Name = "aboutTitle";
            this.aboutTitle.Size = new System.Drawing.Size(307, 18);
            this.aboutTitle.TabIndex = 6;
            this.aboutTitle.Text = "Packet Generator - QoS Tester";
            this.aboutTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.currentActionLabel,
            this.packetCountLabel,
            this.packetsPerSecondLabel,
            this.bytesPerSecondLabel});
            this.statusStrip.Location = new System.Drawing.Point(0, 311);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(605, 24);
            this.statusStrip.TabIndex = 24;
            this.statusStrip.Text = "statusStrip1";
            // 
            // currentActionLabel
            // 
            this.currentActionLabel.AutoSize = false;
            this.currentActionLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.currentActionLabel.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.currentActionLabel.Name = "currentActionLabel";
            this.currentActionLabel.Size = new System.Drawing.Size(147, 19);
            this.currentActionLabel.Spring = true;
            this.currentActionLabel.Text = "Idle";
            this.currentActionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // packetCountLabel
            // 
            this.packetCountLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.packetCountLabel.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.packetCountLabel.Name = "packetCountLabel";
            this.packetCountLabel.Size = new System.Drawing.Size(147, 19);
            this.packetCountLabel.Spring = true;
            this.packetCountLabel.Text = "0 packets";
            // 
            // packetsPerSecondLabel
            // 
            this.packetsPerSecondLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.packetsPerSecondLabel.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.packetsPerSecondLabel.Name = "packetsPerSecondLabel";
            this.packetsPerSecondLabel.Size = new System.Drawing.Size(147, 19);
            this.packetsPerSecondLabel.Spring = true;
            this.packetsPerSecondLabel.Text = "0 packets/sec";
            // 
            // bytesPerSecondLabel
            // 
            this.bytesPerSecondLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.bytesPerSecondLabel.BorderStyle = System.Windows.Forms.Border3DStyle.SunkenOuter;
            this.bytesPerSecondLabel.Name = "bytesPerSecondLabel";
            this.bytesPerSecondLabel.Size = new System.Drawing.Size(147, 19);
            this.bytesPerSecondLabel.Spring = true;
            this.bytesPerSecondLabel.Text = "0 bytes/sec";
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // EthernetPacketGeneratorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(605, 335);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.statusStrip);
            this.Name = "EthernetPacketGeneratorForm";
            this.Text = "Packet Generator - QoS Tester";
            this.Load += new System.EventHandler(this.EthernetPacketGeneratorForm_Load);
            this.mainTabControl.ResumeLayout(false);
            this.sendingTabPage.ResumeLayout(false);
            this.sendingTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudTargetPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudInterpacketDelay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudFullPacketSize)).EndInit();
            this.receivingTabPage.ResumeLayout(false);
            this.receivingTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudNominalArrivalTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudListenPort)).EndInit();
            this.aboutTabPage.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// errorProvider is created with this container, so disposing the container releases it
        /// too.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl mainTabControl;
        private System.Windows.Forms.TabPage sendingTabPage;
        private System.Windows.Forms.NumericUpDown nudTargetPort;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.NumericUpDown nudInterpacketDelay;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown nudFullPacketSize;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtTargetIp;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabPage receivingTabPage;
        private System.Windows.Forms.NumericUpDown nudListenPort;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtSourceIp;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.Button sendStartStopButton;
        private System.Windows.Forms.Button receiveStartStopButton;
        private System.Windows.Forms.ToolStripStatusLabel currentActionLabel;
        private System.Windows.Forms.ToolStripStatusLabel packetCountLabel;
        private System.Windows.Forms.Label label7;
        /// <summary>
        /// Read only when chkUseNominalArrivalTime is ticked, and passed to the receiver as a
        /// double in milliseconds.
        /// </summary>
        private System.Windows.Forms.NumericUpDown nudNominalArrivalTime;
        private System.Windows.Forms.TextBox averageIntervalTextbox;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox mapdvTextbox;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox mppdvTextbox;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label outgoingBitrateUnitsLabel;
        private System.Windows.Forms.TextBox outgoingBitrateTextbox;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.ComboBox outputDeviceBox;
        private System.Windows.Forms.Label label18;
        /// <summary>
        /// Shows the validation icons; each Validate*Parameters call clears it before checking
        /// again.
        /// </summary>
        private System.Windows.Forms.ErrorProvider errorProvider;
        private System.Windows.Forms.ToolStripStatusLabel packetsPerSecondLabel;
        private System.Windows.Forms.ToolStripStatusLabel bytesPerSecondLabel;
        private System.Windows.Forms.CheckBox chkUseNominalArrivalTime;
        private System.Windows.Forms.CheckBox chkReceiveFromAnyIpAddress;
        /// <summary>
        /// Read-only; filled by DisplayMtu and emptied when no interface is given.
        /// </summary>
        private System.Windows.Forms.TextBox mtuTextbox;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label outgoingEthernetBitrateLabel;
        private System.Windows.Forms.TextBox outgoingEthernetBitrateTextbox;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.ComboBox receivingIpAddressBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.TextBox lostPacketsBox;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.TextBox outOfOrderPacketsBox;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.TextBox lostPercentageBox;
        private System.Windows.Forms.TextBox outOfOrderPercentageBox;
        private System.Windows.Forms.TabPage aboutTabPage;
        private System.Windows.Forms.LinkLabel aboutHyperlink;
        private System.Windows.Forms.Label label257;
        private System.Windows.Forms.Label aboutTitle;

        /// <summary>
        /// Runs for every sent packet, but only refreshes when more than SendUpdateInterval has
        /// passed. The timestamp is taken before the refresh, so the 500 ms are counted from the
        /// start of the last refresh.
        /// </summary>
        private void PacketSender_PacketSent(object sender, PacketSentEventArgs args)
        {
            if (DateTime.Now.Subtract(m_dtLastSendUpdate) > SendUpdateInterval)
            {
                m_dtLastSendUpdate = DateTime.Now;

                if (this.InvokeRequired)
                {
                    // Invoke rather than BeginInvoke, so the calling thread waits until
                    // UpdateSentStatus has run on the UI thread.
                    this.Invoke(new MethodInvoker(UpdateSentStatus));
                    return;
                }

                UpdateSentStatus();
            }
        }

        /// <summary>
        /// Stopped is not throttled, unlike the per-packet events, because it must always reach the
        /// UI to restore the Send controls. It is posted without waiting, so the sender's thread
        /// can end while the UI thread waits for it in a new Start.
        /// </summary>
        private void PacketSender_Stopped(object sender, StoppedEventArgs args)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(OnSenderStopped));
                return;
            }

            OnSenderStopped();
        }

        /// <summary>
        /// Uses the same throttle as the send side but its own timestamp, so sending and receiving
        /// refresh independently. The statistics are computed inside UpdateReceivedStatus only when
        /// a refresh is due, not on every packet.
        /// </summary>
        private void PacketReceiver_PacketReceived(object sender, PacketReceivedEventArgs args)
        {
            if (DateTime.Now.Subtract(m_dtLastReceiveUpdate) > ReceiveUpdateInterval)
            {
                m_dtLastReceiveUpdate = DateTime.Now;

                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(UpdateReceivedStatus));
                    return;
                }

                UpdateReceivedStatus();
            }
        }

        /// <summary>
        /// Toggles on m_jsSender.Running. Stopping does not restore the controls here; that happens
        /// when the sender raises Stopped, which reaches OnSenderStopped. On start,
        /// ToggleSendControls runs after Start so that it sees Running as true and locks the tab.
        /// </summary>
        private void sendStartStopButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (m_jsSender.Running)
                {
                    m_jsSender.Stop();
                }
                else if (ValidateSendParameters())
                {
                    // clear the status labels
                    ResetStatusLabels();

                    // Parse gets the same trimmed text that ValidateIpAddressTextBox just accepted
                    // with TryParse.
                    IPAddress ipAddress = IPAddress.Parse(txtTargetIp.Text.Trim());
                    int intTargetPort = (int)nudTargetPort.Value;
                    // Port and size come straight from the numeric boxes, so they already lie in
                    // the ranges set in InitializeComponent.
                    int intFullPacketSize = (int)nudFullPacketSize.Value;
                    // The delay stays decimal so that its tenth-of-a-millisecond step reaches the
                    // sender unchanged.
                    decimal decInterpacketDelay = nudInterpacketDelay.Value;

                    // start it up
                    m_jsSender.Start(((NetworkInterfaceListItem)outputDeviceBox.SelectedItem).NetworkInterface, ipAddress, intTargetPort, intFullPacketSize, decInterpacketDelay);

                    // disable form controls
                    ToggleSendControls();
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing, casting the selected interface or starting the
                // sender ends up here, and the tab stays in its idle state.
                ReportError(ex);
            }
        }

        /// <summary>
        /// ToggleReceiveControls runs after either branch and reads Running again, so a stop, a
        /// start and a failed validation each leave the tab in the matching state.
        /// </summary>
        private void receiveStartStopButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                // is it currently running?
                if (m_jsReceiver.Running)
                {
                    // yes, stop it
                    m_jsReceiver.Stop();
                }
                else
                {
                    // does the test setup get validated properly?
                    if (ValidateReceiveParameters())
                    {
                        // Lets the very first packet of this run refresh the display at once.
                        m_dtLastReceiveUpdate = DateTime.MinValue;

                        // clear the status labels
                        ResetStatusLabels();

                        // determine the source IP address
                        IPAddress ipAddress = IPAddress.Any;

                        // When "any" is ticked, the source stays IPAddress.Any; otherwise the
                        // typed address, already validated, is used.
                        if (!chkReceiveFromAnyIpAddress.Checked)
                        {
                            ipAddress = IPAddress.Parse(txtSourceIp.Text.Trim());
                        }
                        int intListenPort = (int)nudListenPort.Value;

                        // Stays null unless the checkbox is ticked; DisplayStatistics shows MAPDV
                        // only in the ticked case.
                        double? dblNomArrTime = null;
                        if (chkUseNominalArrivalTime.Checked)
                        {
                            dblNomArrTime = (double)nudNominalArrivalTime.Value;
                        }

                        // start it up
                        m_jsReceiver.Start(((NetworkInterfaceListItem)receivingIpAddressBox.SelectedItem).IPAddress, ipAddress, intListenPort, dblNomArrTime);
                    }
                }

                ToggleReceiveControls();
            }
            catch (Exception ex) 
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Refuses any tab change while either engine runs, which keeps the user on the tab whose
        /// Stop button is live.
        /// </summary>
        private void mainTabControl_Selecting(object sender, System.Windows.Forms.TabControlCancelEventArgs e)
        {
            try
            {
                // cancels an action to switch tabs if required
                if (m_jsReceiver.Running || m_jsSender.Running)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Order matters: both lists are filled before anything reads SelectedItem. Setting
        /// outputDeviceBox.SelectedIndex inside LoadOutputDevices already raises
        /// SelectedIndexChanged, which shows the MTU and computes both bitrates.
        /// </summary>
        private void EthernetPacketGeneratorForm_Load(object sender, System.EventArgs e)
        {
            try
            {
                // dynamically add the title (with version number) to the form and to the about page
                string strTitle = GetTitleString();
                this.Text = strTitle;
                aboutTitle.Text = strTitle;

                // Syncs the dependent inputs with the checkboxes' designer defaults, because the
                // "any" box is set to Checked before its CheckedChanged handler is attached.
                nudNominalArrivalTime.Enabled = chkUseNominalArrivalTime.Checked;
                txtSourceIp.Enabled = !chkReceiveFromAnyIpAddress.Checked;

                LoadInputDevices();
                LoadOutputDevices();

                // Prefills both address boxes with the first listen address, so by default the
                // tool sends to, and filters on, this machine's own address.
                if (receivingIpAddressBox.SelectedItem != null)
                {
                    IPAddress ipAddress = ((NetworkInterfaceListItem)receivingIpAddressBox.SelectedItem).IPAddress;
                    txtSourceIp.Text = ipAddress.ToString();
                    txtTargetIp.Text = ipAddress.ToString();
                }

                // Runs again so that the IP bitrate is shown even when no output interface is
                // listed and SelectedIndexChanged never fired.
                CalculateOutgoingBitrates();
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Keeps both estimates in step with every change of payload size.
        /// </summary>
        private void nudFullPacketSize_ValueChanged(object sender, System.EventArgs e)
        {
            try
            {
                CalculateOutgoingBitrates();
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// A new delay changes packets per second, so both estimates are recomputed.
        /// </summary>
        private void nudInterpacketDelay_ValueChanged(object sender, System.EventArgs e)
        {
            try
            {
                CalculateOutgoingBitrates();
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        private void chkUseNominalArrivalTime_CheckedChanged(object sender, System.EventArgs e)
        {
            try
            {
                // toggle nominal arrival textbox
                nudNominalArrivalTime.Enabled = chkUseNominalArrivalTime.Checked;
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        private void chkReceiveFromAnyIpAddress_CheckedChanged(object sender, System.EventArgs e)
        {
            try
            {
                // toggle source IP textbox
                txtSourceIp.Enabled = !chkReceiveFromAnyIpAddress.Checked;
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// The cast relies on each item being a NetworkInterfaceListItem, which is all
        /// LoadOutputDevices adds. The MTU is shown first, then the bitrates are recomputed from
        /// the same interface.
        /// </summary>
        private void outputDeviceBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            try
            {
                DisplayMtu(((NetworkInterfaceListItem)outputDeviceBox.SelectedItem).NetworkInterface);

                CalculateOutgoingBitrates();
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Any failure to launch the browser is reported through ReportError.
        /// </summary>
        private void aboutHyperlink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // launch web browser
                Process.Start("http://www.toolmaker.example");
            }
            catch (Exception ex) 
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Shows the IPv4 MTU of the given interface; a null interface clears the box instead.
        /// </summary>
        private void DisplayMtu(NetworkInterface networkInterface)
        {
            if (networkInterface == null)
            {
                mtuTextbox.Text = string.Empty;
                return;
            }

            IPInterfaceProperties properties = networkInterface.GetIPProperties();
            int mtu = properties.GetIPv4Properties().Mtu;

            mtuTextbox.Text = mtu.ToString();
        }
        
        /// <summary>
        /// Only the target address is checked, since the numeric boxes cannot hold values outside
        /// their ranges.
        /// </summary>
        private bool ValidateSendParameters()
        {
            bool valid = true;

            // Clearing first removes icons left by an earlier failed attempt.
            errorProvider.Clear();

            // validate target IP address
            valid &= ValidateIpAddressTextBox(txtTargetIp);

            return valid;
        }

        /// <summary>
        /// Every check runs even after one fails, because &amp;= does not short-circuit, so each
        /// bad input gets its own icon. The source address is checked only when "any" is unticked,
        /// since it is not read otherwise.
        /// </summary>
        private bool ValidateReceiveParameters()
        {
            bool valid = true;

            errorProvider.Clear();

            // validate listen and source IP addresses
            valid &= ValidateIpAddressDropdown(receivingIpAddressBox);
            if (!chkReceiveFromAnyIpAddress.Checked)
            {
                valid &= ValidateIpAddressTextBox(txtSourceIp);
            }

            return valid;
        }

        /// <summary>
        /// An empty listen list leaves nothing selected, so the dropdown itself is marked with an
        /// error.
        /// </summary>
        private bool ValidateIpAddressDropdown(ComboBox comboBox)
        {
            if (comboBox.SelectedItem == null)
            {
                errorProvider.SetError(comboBox, "An IP address must be selected.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Trims before TryParse exactly as the click handlers trim before Parse, so text with
        /// surrounding spaces passes both.
        /// </summary>
        private bool ValidateIpAddressTextBox(TextBox textbox)
        {
            IPAddress ipAddress;
            if (!IPAddress.TryParse(textbox.Text.Trim(), out ipAddress))
            {
                errorProvider.SetError(textbox, "The value must be a valid IPv4 address.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds one entry per IPv4, non-loopback unicast address of each interface that is up and
        /// supports IPv4. An interface with two such addresses therefore appears twice, with each
        /// entry pairing the interface with one address.
        /// </summary>
        private void LoadOutputDevices()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // active and IPv4 capable?
                if (networkInterface.Supports(NetworkInterfaceComponent.IPv4) &&
                    networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    // get the IP properties
                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    if (properties != null)
                    {
                        // look at each IP address
                        foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                        {
                            IPAddress ipAddress = address.Address;

                            // if the address family is IPv4 and it isn't the loopback address
                            // then add it to the list
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork &&
                                !ipAddress.Equals(IPAddress.Loopback))
                            {
                                outputDeviceBox.Items.Add(new NetworkInterfaceListItem(networkInterface, address.Address));
                            }
                        }
                    }
                }
            }

            // Choosing the first entry raises SelectedIndexChanged, which fills in the MTU and the
            // Ethernet estimate.
            if (outputDeviceBox.Items.Count > 0)
            {
                outputDeviceBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the listen list with the same filter as LoadOutputDevices.
        /// </summary>
        private void LoadInputDevices()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // active and IPv4 capable?
                if (networkInterface.Supports(NetworkInterfaceComponent.IPv4) &&
                    networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    // get the IP properties
                    IPInterfaceProperties properties = networkInterface.GetIPProperties();
                    if (properties != null)
                    {
                        // look at each IP address
                        foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                        {
                            IPAddress ipAddress = address.Address;

                            // if the address family is IPv4 and it isn't the loopback address
                            // then add it to the list
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork &&
                                !ipAddress.Equals(IPAddress.Loopback))
                            {
                                receivingIpAddressBox.Items.Add(new NetworkInterfaceListItem(networkInterface, address.Address));
                            }
                        }
                    }
                }
            }

            // The first address becomes the default listen address, and
            // EthernetPacketGeneratorForm_Load also copies it into both address boxes.
            if (receivingIpAddressBox.Items.Count > 0)
            {
                receivingIpAddressBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Picks units with strict greater-than tests on bytes per second. For example, 1048576
        /// shows as 1024.00 KB/sec and 1024 as 1024.00 bytes/sec, while 1025 becomes 1.00 KB/sec.
        /// </summary>
        private void DisplayBitrate(decimal bitrate, TextBox textBox, Label label)
        {
            // how many megabytes per second to send
            if (bitrate > (1024 * 1024))
            {
                textBox.Text = (bitrate / (1024 * 1024)).ToString("0.00");
                label.Text = "MB/sec";
            }
            // how many kilobytes per second to send
            else if (bitrate > 1024)
            {
                textBox.Text = (bitrate / 1024).ToString("0.00");
                label.Text = "KB/sec";
            }
            // how many bytes per second to send
            else
            {
                textBox.Text = (bitrate).ToString("0.00");
                label.Text = "bytes/sec";
            }
        }



        /// <summary>
        /// Computes two estimates: payload bytes per second, and the same traffic after it is split
        /// into MTU-sized fragments with 14 bytes of overhead added to each fragment.
        /// </summary>
        private void CalculateOutgoingBitrates()
        {
            // packets    1000 ms      payloadsize * 1000 ms
            // ------- * ------- = ---------------------------
            //  sec       delay                 delay

            decimal packetsPerSecond = 1000 / nudInterpacketDelay.Value;
            // Example: a 20 ms delay gives 50 packets per second; with a 4000-byte payload that is
            // 200000 bytes/sec, shown as 195.31 KB/sec.
            decimal bytesPerSecond = packetsPerSecond * nudFullPacketSize.Value;

            DisplayBitrate(bytesPerSecond, outgoingBitrateTextbox, outgoingBitrateUnitsLabel);

            // get the properties of the network interface
            NetworkInterfaceListItem selectedItem = outputDeviceBox.SelectedItem as NetworkInterfaceListItem;
            // With no selected interface, only the IP estimate is updated.
            NetworkInterface networkInterface = selectedItem != null ? selectedItem.NetworkInterface : null;

            if (networkInterface != null)
            {
                // get the MTU
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                int mtu = properties.GetIPv4Properties().Mtu;

                // Guards the fragment division below against a zero MTU; in that case the Ethernet
                // estimate is not updated.
                if (mtu > 0)
                {
                    // calculate the number of fragments per packet
                    int fragments = (int)(nudFullPacketSize.Value / mtu);
                    
                    // each fragment has the full mtu plus overhead
                    int bytesPerPacketOnLan = (mtu + 14) * fragments;
                    // Example with MTU 1500 and a 4000-byte payload: 4000 / 1500 truncates to 2
                    // full fragments of 1514 bytes each (3028 bytes). Since 3000 < 4000, a last
                    // fragment of 1000 + 14 bytes brings the total to 4042. A payload below the
                    // MTU gives 0 full fragments and a single fragment of payload + 14 bytes.
                    if (fragments * mtu < nudFullPacketSize.Value)
                    {
                        // if there are any remaining bytes after the integer
                        // division, add one more fragment with overhead
                        bytesPerPacketOnLan += 14 + ((int)nudFullPacketSize.Value - (fragments * mtu));
                    }

                    // At 50 packets/sec, the 4042 bytes above give 202100 bytes/sec, shown as
                    // 197.36 KB/sec beside 195.31 KB/sec for the payload alone.
                    decimal bytesPerSecondOnLan = packetsPerSecond * bytesPerPacketOnLan;

                    DisplayBitrate(bytesPerSecondOnLan, outgoingEthernetBitrateTextbox, outgoingEthernetBitrateLabel);
                }
            }
        }

        /// <summary>
        /// isOn is true when the receiver is idle, meaning its inputs should be editable.
        /// </summary>
        private void ToggleReceiveControls()
        {
            bool isOn = !m_jsReceiver.Running;

            receiveStartStopButton.Text = isOn ? "Start" : "Stop";
            foreach (Control control in receivingTabPage.Controls)
            {
                // Re-enabling respects the checkboxes, so the source address and the nominal delay
                // stay disabled when their checkbox says so.
                if (control == txtSourceIp)
                {
                    control.Enabled = isOn && !chkReceiveFromAnyIpAddress.Checked;
                }
                else if (control == nudNominalArrivalTime)
                {
                    control.Enabled = isOn && chkUseNominalArrivalTime.Checked;
                }
                else if (control != receiveStartStopButton)
                {
                    control.Enabled = isOn;
                }
            }

            currentActionLabel.Text = isOn ? "Idle" : "Receiving";
        }

        /// <summary>
        /// Runs after Start and again from OnSenderStopped. It locks every Send control except the
        /// button, so the run's settings cannot be edited mid-run.
        /// </summary>
        private void ToggleSendControls()
        {
            bool isOn = !m_jsSender.Running;

            sendStartStopButton.Text = isOn ? "Start" : "Stop";
            foreach (Control control in sendingTabPage.Controls)
            {
                if (control != sendStartStopButton)
                {
                    control.Enabled = isOn;
                }
            }

            currentActionLabel.Text = isOn ? "Idle" : "Sending";
        }

        /// <summary>
        /// Bytes are the packet count times the sender's PacketSize. Elapsed time is measured on
        /// HighResolutionClock from the sender's StartTime. The same count is passed as both the
        /// total and the displayed packets.
        /// </summary>
        private void UpdateSentStatus()
        {
            ulong packets = m_jsSender.PacketsSent;

            UpdateStatusLabels("Sending", packets, packets, packets * (uint)m_jsSender.PacketSize, HighResolutionClock.GetTimeSpan(m_jsSender.StartTime, HighResolutionClock.Now));
        }

        /// <summary>
        /// Reached on the UI thread through BeginInvoke; ToggleSendControls reads
        /// m_jsSender.Running to decide which state to show.
        /// </summary>
        private void OnSenderStopped()
        {
            // restore the controls
            ToggleSendControls();
        }

        /// <summary>
        /// GetReceiveStatistics is called only when the throttle lets a refresh through, so its
        /// cost is paid at most about twice per second.
        /// </summary>
        private void UpdateReceivedStatus()
        {
            // carry out the analysis
            ReceiveStatistics statistics = m_jsReceiver.GetReceiveStatistics();

            DisplayStatistics(statistics);

            // update the packet counters
            if (statistics.PacketsReceived == 1)
            {
                // With one packet there is no interval yet, so the raw count and bytes are passed
                // through and UpdateStatusLabels shows them unscaled.
                UpdateStatusLabels("Receiving", statistics.PacketsReceived, statistics.PacketsReceived, statistics.BytesReceived, HighResolutionClock.GetTimeSpan(statistics.FirstPacketReceivedTime, HighResolutionClock.Now));
            }
            else
            {
                // Timing starts at the first packet's arrival, so that packet and its bytes are
                // left out of the rates while the displayed count still includes it. Example: 11
                // packets of 100 bytes, 2 s after the first, give 10 / 2 = 5.00 packets/sec and
                // 1000 / 2 = 500.00 bytes/sec, labelled "11 packets".
                UpdateStatusLabels("Receiving", statistics.PacketsReceived - 1, statistics.PacketsReceived, statistics.BytesReceived - (ulong)statistics.FirstPacketBytes, HighResolutionClock.GetTimeSpan(statistics.FirstPacketReceivedTime, HighResolutionClock.Now));
            }
        }

        /// <summary>
        /// The checkbox is disabled during a run, so its state here matches the setting the
        /// receiver was started with.
        /// </summary>
        private void DisplayStatistics(ReceiveStatistics statistics)
        {
            averageIntervalTextbox.Text = statistics.AverageInterval.ToString("0.00");
            mppdvTextbox.Text = statistics.MPPDV.ToString("0.00");

            if (chkUseNominalArrivalTime.Checked)
            {
                mapdvTextbox.Text = statistics.MAPDV.ToString("0.00");
            }
            else
            {
                mapdvTextbox.Text = "unknown";
            }

            outOfOrderPacketsBox.Text = statistics.OutOfOrderCount.ToString();
            lostPacketsBox.Text = statistics.LostPacketCount.ToString();

            // Percentages are of packets received, not sent; for example, 3 lost with 200 received
            // shows 1.50. A zero count shows 0.00 instead of dividing by zero.
            if (statistics.PacketsReceived > 0)
            {
                outOfOrderPercentageBox.Text = (((double)statistics.OutOfOrderCount / statistics.PacketsReceived) * 100).ToString("0.00");
            }
            else
            {
                outOfOrderPercentageBox.Text = "0.00";
            }

            if (statistics.PacketsReceived > 0)
            {
                lostPercentageBox.Text = (((double)statistics.LostPacketCount / statistics.PacketsReceived) * 100).ToString("0.00");
            }
            else
            {
                lostPercentageBox.Text = "0.00";
            }
        }

        /// <summary>
        /// Clears only the three counters; the action label is set by the Toggle methods and by
        /// UpdateStatusLabels.
        /// </summary>
        private void ResetStatusLabels()
        {
            packetCountLabel.Text = "0 packets";
            bytesPerSecondLabel.Text = "0 bytes/sec";
            packetsPerSecondLabel.Text = "0 packets/sec";
        }

        /// <summary>
        /// totalPackets and totalBytes drive the rates, while displayPackets is only printed, which
        /// lets the receive side drop its first packet from the rates. Example: 2048000 bytes over
        /// 2 s is 1024000 bytes/sec, which is below 1048576, so it shows 1000.00 KB/sec.
        /// </summary>
        private void UpdateStatusLabels(string status, ulong totalPackets, ulong displayPackets, ulong totalBytes, TimeSpan duration)
        {
            packetCountLabel.Text = string.Format("{0} packets", displayPackets);

            double bytesPerSecond = totalBytes / duration.TotalSeconds;
            double packetsPerSecond = totalPackets / duration.TotalSeconds;
            // A single packet gives no usable rate, so the raw count and bytes are shown as if
            // they covered one second.
            if (totalPackets == 1)
            {
                bytesPerSecond = totalBytes;
                packetsPerSecond = totalPackets;
            }
            // megabytes per second
            string units = "bytes";
            // Uses >=, unlike DisplayBitrate, so exactly 1024 bytes/sec shows here as 1.00 KB/sec.
            if (bytesPerSecond >= (1024 * 1024))
            {
                units = "MB";
                bytesPerSecond /= (1024 * 1024);

            }
            // kilobytes per second
            else if (bytesPerSecond >= 1024)
            {
                units = "KB";
                bytesPerSecond /= 1024;
            }

            bytesPerSecondLabel.Text = string.Format("{0:0.00} {1}/sec", bytesPerSecond, units);

            packetsPerSecondLabel.Text = string.Format("{0:0.00} packets/sec", packetsPerSecond);

            // Example: 1 min 5.25 s elapsed shows "Sending (00:01:05.250)".
            currentActionLabel.Text = string.Format("{0} ({1:D2}:{2:D2}:{3:D2}.{4:D3})", status, duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds);
        }

        private delegate void ReportErrorDelegate(Exception ex);
        /// <summary>
        /// Carries the exception to ReportError_Impl, which takes no arguments because it runs
        /// through MethodInvoker.
        /// </summary>
        private Exception m_exLastException = null;
        /// <summary>
        /// Can be called from any thread; Invoke waits until the message box has been closed on the
        /// UI thread.
        /// </summary>
        private void ReportError(Exception ex)
        {
            m_exLastException = ex;

            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(ReportError_Impl));
                return;
            }

            ReportError_Impl();
        }
        private void ReportError_Impl()
        {
            if (m_exLastException != null)
            {
                MessageBox.Show(m_exLastException.Message);
            }
        }

        /// <summary>
        /// Reads the product version of the running executable file and passes its major, minor and
        /// build parts on.
        /// </summary>
        public string GetTitleString()
        {
            System.Diagnostics.FileVersionInfo fileversion = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                Application.ExecutablePath);

            return GetTitleString(fileversion.ProductMajorPart, fileversion.ProductMinorPart, fileversion.ProductBuildPart);
        }

        /// <summary>
        /// The result is used for both the window caption and the About title.
        /// </summary>
        public string GetTitleString(int major, int minor, int build)
        {
            return string.Format("Packet Generator - QoS Tester {0}.{1}.{2}", major, minor, build);
        }
    }
}
