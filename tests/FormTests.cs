/*
 * Tests that drive the real form. The constructor shows the form and pumps its messages, and
 * Dispose closes it. Each test finds controls by name, sets their values, clicks buttons and pumps
 * messages again so the form's handlers have run. It then checks button texts, enabled state,
 * bitrate texts or the selected tab. Click closes any dialog a button opens, and the loopback
 * helpers shared with SendReceiveTests let receiving start without a real network.
 */
using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using EthernetPacketGenerator;
using Xunit;

namespace EthernetPacketGenerator.Tests
{
    public class FormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own form.
        /// </summary>
        private readonly EthernetPacketGeneratorForm m_form = new EthernetPacketGeneratorForm();

        public FormTests()
        {
            m_form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            m_form.Close();
            m_form.Dispose();
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches nested containers too; if no control has that name, indexing the empty
            // result throws and the test fails.
            return (T)m_form.Controls.Find(name, true)[0];
        }

        private void Select(string tabPageName)
        {
            Find<TabControl>("mainTabControl").SelectedTab = Find<TabPage>(tabPageName);
            // Handles the selection messages so the form's reaction to the tab change has run
            // before the test reads SelectedTab.
            Application.DoEvents();
        }

        /// <summary>
        /// Clicks a button of the selected tab; a message box it opens is closed by a timer, so
        /// the click always returns.
        /// </summary>
        private void Click(string buttonName)
        {
            using (Timer closer = new Timer { Interval = 200 })
            {
                // Tick runs on the UI thread inside the message loop of a modal box opened by the
                // click, and closes the first form other than the main one.
                closer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open != m_form)
                        {
                            open.Close();
                            return;
                        }
                    }
                };
                closer.Start();
                // PerformClick blocks while a modal box is open; if no box opens, the timer is
                // disposed without closing anything.
                Find<Button>(buttonName).PerformClick();
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Listens on the loopback address, at a free port, from any source.
        /// </summary>
        private void PrepareLoopbackReceive()
        {
            Select("receivingTabPage");
            ComboBox listen = Find<ComboBox>("receivingIpAddressBox");
            // Add returns the new item's index, so the loopback item becomes the selected listen
            // address.
            listen.SelectedIndex = listen.Items.Add(new NetworkInterfaceListItem(SendReceiveTests.Loopback, IPAddress.Loopback));
            Find<NumericUpDown>("nudListenPort").Value = SendReceiveTests.FreeUdpPort();
        }

        [Fact]
        public void BitratesAreEstimatedBelowAndAboveTheMtu()
        {
            int mtu = int.Parse(Find<TextBox>("mtuTextbox").Text);
            NumericUpDown size = Find<NumericUpDown>("nudFullPacketSize");
            // At this delay the expected texts work out to one packet per interval: 100 bytes give
            // 100.00, plus 14 bytes of overhead give 114.00.
            Find<NumericUpDown>("nudInterpacketDelay").Value = 1000;

            size.Value = 100;
            Assert.Equal("100.00", Find<TextBox>("outgoingBitrateTextbox").Text);
            Assert.Equal("114.00", Find<TextBox>("outgoingEthernetBitrateTextbox").Text);
            Assert.Equal("bytes/sec", Find<Label>("outgoingEthernetBitrateLabel").Text);

            // One full fragment and one of 100 bytes, each with 14 bytes of overhead.
            size.Value = mtu + 100;
            // For example, an MTU of 1500 would give 1628 / 1024 = 1.59.
            Assert.Equal(((mtu + 128) / 1024m).ToString("0.00"), Find<TextBox>("outgoingEthernetBitrateTextbox").Text);
            Assert.Equal("KB/sec", Find<Label>("outgoingEthernetBitrateLabel").Text);
        }

        [Fact]
        public void InvalidTargetIpLeavesTheSenderIdle()
        {
            // The last octet is out of range.
            Find<TextBox>("txtTargetIp").Text = "127.0.0.256";
            Click("sendStartStopButton");

            Assert.Equal("Start", Find<Button>("sendStartStopButton").Text);
            Assert.True(Find<TextBox>("txtTargetIp").Enabled);
        }

        [Fact]
        public void SenderFinishesStoppingBeforeTheFormHandlesIt()
        {
            Find<TextBox>("txtTargetIp").Text = "127.0.0.1";
            Find<NumericUpDown>("nudTargetPort").Value = SendReceiveTests.FreeUdpPort();
            Click("sendStartStopButton");
            // Stop, with no message handled after it, as when a second click is already queued.
            Find<Button>("sendStartStopButton").PerformClick();

            // Waits on the non-public sender's handle without pumping messages; only the DoEvents
            // after it lets the form handle the stop.
            PacketSender sender = (PacketSender)typeof(EthernetPacketGeneratorForm).GetField("m_jsSender", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_form);
            Assert.True(sender.WaitHandle.WaitOne(2000));
            Application.DoEvents();
            Assert.Equal("Start", Find<Button>("sendStartStopButton").Text);
        }

        [Fact]
        public void TabsStayWhileTheReceiverRuns()
        {
            PrepareLoopbackReceive();
            Click("receiveStartStopButton");
            Assert.Equal("Stop", Find<Button>("receiveStartStopButton").Text);

            Select("sendingTabPage");
            // The switch is expected to be refused while receiving, and allowed after the receiver
            // stops.
            Assert.Equal("receivingTabPage", Find<TabControl>("mainTabControl").SelectedTab.Name);

            Click("receiveStartStopButton");
            Assert.Equal("Start", Find<Button>("receiveStartStopButton").Text);
            Select("sendingTabPage");
            Assert.Equal("sendingTabPage", Find<TabControl>("mainTabControl").SelectedTab.Name);
        }

        [Fact]
        public void SourceIpWithSpacesStartsReceiving()
        {
            PrepareLoopbackReceive();
            Find<CheckBox>("chkReceiveFromAnyIpAddress").Checked = false;
            Find<TextBox>("txtSourceIp").Text = " 127.0.0.1 ";
            Click("receiveStartStopButton");

            Assert.Equal("Stop", Find<Button>("receiveStartStopButton").Text);
            Click("receiveStartStopButton");
        }
    }
}
