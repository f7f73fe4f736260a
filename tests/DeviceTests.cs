/*
 * xUnit tests that drive Device end to end against a board opened with StandIn.Board, named by
 * chipset and optionally given a fault string. Each test connects, runs one operation through
 * Device, Firmware or Application, then checks return values, events and the lines passed to
 * board.Expect, often with an MD5 of the bytes sent. Asynchronous operations are awaited through a
 * TaskCompletionSource filled by the completion event, and the EMX upgrade messages through a
 * BlockingCollection, because those events arrive on worker threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FEZPanel;
using Xunit;

namespace FEZPanel.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Fails the test at once if the connection does not come up, so later assertions never run
        /// against a closed port.
        /// </summary>
        private static Device Connect(StandIn board)
        {
            Device device = new Device(board.Address);
            Assert.True(device.Connect());
            return device;
        }

        private static byte[] Data(int length)
        {
            byte[] data = new byte[length];
            // Seeding Random with the length makes the bytes repeatable: the same length always
            // gives the same data, run after run.
            new Random(length).NextBytes(data);
            return data;
        }

        private static T Wait<T>(TaskCompletionSource<T> done)
        {
            // Waits at most 10 seconds for the completion event so a lost event fails the test
            // instead of hanging it, then returns what the event set.
            Assert.True(done.Task.Wait(10000), "no completion event");
            return done.Task.Result;
        }

        /// <summary>
        /// Each case gives the board name, the chipset and bootloader version Connect should
        /// report, and a fault; with "lateversion" the chipset is still found but the version stays
        /// empty.
        /// </summary>
        [Theory]
        [InlineData("USBizi", Chipset.USBizi, "1.06", null)]
        [InlineData("EMX", Chipset.EMX, "1.12", null)]
        [InlineData("USBizi", Chipset.USBizi, "", "lateversion")]
        public void ConnectGivesChipsetAndVersionUntilDisconnect(string board, Chipset chipset, string version, string fault)
        {
            using (StandIn stub = StandIn.Board(board, fault))
            {
                Device device = new Device(stub.Address);
                Chipset connected = Chipset.None;
                // Subscribed before Connect so the event raised during the connection is seen.
                device.DeviceConnectedEvent += (sender, e) => connected = e.Chipset;
                Assert.True(device.Connect());
                Assert.Equal(chipset, connected);
                Assert.Equal(version, device.BootLoaderVersion);
                Assert.True(device.IsConnected);
                device.Disconnect();
                Assert.False(device.IsConnected);
                // Disconnect clears the bootloader version as well as the connected state.
                Assert.Equal("", device.BootLoaderVersion);
            }
        }

        [Fact]
        public void ConnectToAMissingPortIsReported()
        {
            Device device = new Device("/dev/ttyUSBmissing");
            string message = null;
            device.MessageEvent += (sender, e) => message = e.Message;
            Assert.False(device.Connect());
            // The failure arrives as a MessageEvent rather than an exception, and Connect returns
            // false.
            Assert.StartsWith("IO Exception", message);
        }

        [Fact]
        public void SettingsChangeReconnects()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                int connects = 0;
                // Hooked only after the first Connect, so the count of 1 is the reconnect caused
                // by changing BaudRate, which also reaches the open port.
                device.DeviceConnectedEvent += (sender, e) => connects++;
                device.Settings.BaudRate = 9600;
                Assert.Equal(1, connects);
                Assert.Equal(9600, device.Port.BaudRate);
                Assert.True(device.IsConnected);
            }
        }

        [Fact]
        public void FirmwareErase()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Assert.True(Connect(board).Firmware.Erase());
                board.Expect("firmware erased");
            }
        }

        [Fact]
        public void FirmwareUpgradeSyncAndAsync()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                // The synchronous upgrade returns true and the board reports the size and MD5 of
                // what it got.
                byte[] firmware = Data(300);
                Assert.True(device.Firmware.Upgrade(firmware));
                board.Expect("firmware 300 bytes md5 " + StandIn.MD5(firmware));

                firmware = Data(200);
                List<int> progress = new List<int>();
                TaskCompletionSource<XModemResult> done = new TaskCompletionSource<XModemResult>();
                device.Firmware.UpgradeProgressChangedEvent += (sender, e) => progress.Add(e.ProgressPercentage);
                device.Firmware.UpgradeCompleteEvent += (sender, e) => done.SetResult(e.Result);
                device.Firmware.UpgradeAsync(firmware);
                Assert.Equal(XModemResult.Success, Wait(done));
                // 200 bytes are two 128-byte blocks, so progress is reported as 1 * 100 / 2 = 50
                // and then 100.
                Assert.Equal(new[] { 50, 100 }, progress);
                board.Expect("firmware 200 bytes md5 " + StandIn.MD5(firmware));
            }
        }

        [Fact]
        public void FirmwareRunLeavesTheBootloader()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                Assert.True(device.Firmware.Run());
                board.Expect("running firmware");
                // After Run the device no longer counts as connected.
                Assert.False(device.IsConnected);
            }
        }

        private static List<string> EMXUpgrade(Device device, string tinybooter, string clr, int wait = 10000)
        {
            // Same file layout that FirmwareUpgrade_Click builds in MainForm, under the folder
            // given by SDKTests.StubSDK.
            string firmware = SDKTests.StubSDK + @"\EMX\Firmware\";
            BlockingCollection<string> messages = new BlockingCollection<string>();
            // Messages come from the upgrade's own thread, so they are queued in a
            // BlockingCollection and taken here with a timeout.
            device.Firmware.MessageUpdateEvent += (sender, e) => messages.Add(e.Message);
            device.Firmware.EMXUpgrade(firmware + tinybooter, new SDKFile[] {
                new SDKFile(firmware + clr, firmware + "CLR.sig"),
                new SDKFile(firmware + "CLR2.HEX", firmware + "CLR2.sig"),
                new SDKFile(firmware + "Config.HEX", firmware + "Config.sig") });
            List<string> received = new List<string>();
            string message;
            // Collects until three execution results arrive, matching the three SDKFile entries,
            // or any ERROR line; each wait is limited to wait milliseconds.
            while (received.Count(m => m.StartsWith("execution result")) < 3 && !received.Any(m => m.StartsWith("ERROR")))
            {
                Assert.True(messages.TryTake(out message, wait), "no message from the EMX upgrade");
                received.Add(message);
            }
            return received;
        }

        [Fact]
        public void EMXUpgradeDeploysAndExecutes()
        {
            using (StandIn board = StandIn.Board("EMX"))
            {
                Device device = Connect(board);
                List<string> messages = EMXUpgrade(device, @"TinyBooter\TinyBooter.GHI", "CLR.HEX");
                // The board first sees an erase and then the TinyBooter image with the file's
                // exact length.
                board.Expect("firmware erased");
                board.Expect("firmware " + new System.IO.FileInfo(SDKTests.StubSDK + "/EMX/Firmware/TinyBooter/TinyBooter.GHI").Length + " bytes");
                // Only the last four messages are compared, so whatever came earlier does not
                // matter.
                Assert.Equal(new[] { "Executing firmware...", "execution result: success", "execution result: success", "execution result: success" },
                    messages.Skip(messages.Count - 4));

                // Each further upgrade is preceded by a fresh Connect.
                Assert.True(device.Connect());
                // MFDevice.Deploy returns false for a missing file, and the upgrade ends with this
                // deploy error.
                Assert.StartsWith("ERROR: Could not deploy", EMXUpgrade(device, @"TinyBooter\TinyBooter.GHI", "Missing.HEX").Last());

                Assert.True(device.Connect());
                // A missing TinyBooter file ends the upgrade with a file error instead.
                Assert.StartsWith("ERROR: Could not find file", EMXUpgrade(device, @"TinyBooter\Missing.GHI", "CLR.HEX").Last());
            }
            // With the "noprompt" fault the upgrade ends with an erase error; each message wait is
            // raised to 70 seconds for this case.
            using (StandIn board = StandIn.Board("EMX", "noprompt"))
            {
                Assert.Equal("ERROR: Could not erase EMX memory", EMXUpgrade(Connect(board), @"TinyBooter\TinyBooter.GHI", "CLR.HEX", 70000).Last());
            }
        }

        [Fact]
        public void ApplicationUploadAndReadBack()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                byte[] application = Data(300);
                List<int> progress = new List<int>();
                TaskCompletionSource<XModemResult> done = new TaskCompletionSource<XModemResult>();
                device.Application.UpgradeProgressChangedEvent += (sender, e) => progress.Add(e.ProgressPercentage);
                device.Application.UpgradeCompleteEvent += (sender, e) => done.SetResult(e.Result);
                device.Application.UpgradeAsync(application);
                Assert.Equal(XModemResult.Success, Wait(done));
                Assert.Equal(100, progress.Last());
                board.Expect("application 300 bytes md5 " + StandIn.MD5(application));

                // 300 bytes fill three blocks, the last with 44 data bytes and 84 bytes of
                // padding, so the exact match below shows the padding did not come back with the
                // read.
                byte[] read;
                Assert.True(device.Application.Read(out read));
                Assert.Equal(application, read);
            }
        }

        [Fact]
        public void ProtectedApplicationIsNotReadBack()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                Assert.True(device.Application.Upgrade(Data(100)));
                // Protect succeeds, and after it a read is cancelled by the board, leaving Data
                // null.
                Assert.True(device.Application.Protect());
                board.Expect("application 100 bytes");
                board.Expect("application protected");

                TaskCompletionSource<ReceiveCompleteEventArgs> done = new TaskCompletionSource<ReceiveCompleteEventArgs>();
                device.Application.ApplicationReceivedEvent += (sender, e) => done.SetResult(e);
                device.Application.ReadAsync();
                ReceiveCompleteEventArgs received = Wait(done);
                Assert.Equal(XModemResult.CancelledByRemote, received.Result);
                Assert.Null(received.Data);
            }
        }

        [Fact]
        public void ApplicationErase()
        {
            using (StandIn board = StandIn.Board("USBizi"))
            {
                Device device = Connect(board);
                Assert.True(device.Application.Upgrade(Data(100)));
                Assert.True(device.Application.Erase());
                board.Expect("application 100 bytes");
                board.Expect("application erased");
                byte[] read;
                // After Erase there is nothing to read back, so Read returns false.
                Assert.False(device.Application.Read(out read));
            }
        }

        [Fact]
        public void ApplicationOnEMXIsUnsupported()
        {
            using (StandIn board = StandIn.Board("EMX"))
            {
                Device device = Connect(board);
                TaskCompletionSource<XModemResult> done = new TaskCompletionSource<XModemResult>();
                device.Application.UpgradeCompleteEvent += (sender, e) => done.SetResult(e.Result);
                device.Application.UpgradeAsync(Data(100));
                // On EMX the application upload reports UnSupportedDevice through its completion
                // event, and Erase returns false.
                Assert.Equal(XModemResult.UnSupportedDevice, Wait(done));
                Assert.False(device.Application.Erase());
            }
        }

        [Fact]
        public void XModemChecksumModeResendsANakedBlock()
        {
            using (StandIn board = StandIn.Board("USBizi", "checksum"))
            {
                byte[] firmware = Data(300);
                // The MD5 check confirms the 300 bytes arrive intact under the "checksum" fault,
                // which the test name ties to the 8-bit checksum mode and a resent block.
                Assert.True(Connect(board).Firmware.Upgrade(firmware));
                board.Expect("firmware 300 bytes md5 " + StandIn.MD5(firmware));
            }
        }

        [Fact]
        public void XModemReceiverDropsSpoiledAndRepeatedBlocks()
        {
            using (StandIn board = StandIn.Board("USBizi", "resend"))
            {
                Device device = Connect(board);
                byte[] application = Data(300);
                Assert.True(device.Application.Upgrade(application));
                byte[] read;
                // Under the "resend" fault the read must still equal the upload exactly, so any
                // spoiled or repeated blocks may not reach the returned data.
                Assert.True(device.Application.Read(out read));
                Assert.Equal(application, read);
            }
        }

        [Fact]
        public void XModemReceiverStopsOnABlockOutOfSequence()
        {
            using (StandIn board = StandIn.Board("USBizi", "skip"))
            {
                Device device = Connect(board);
                Assert.True(device.Application.Upgrade(Data(300)));
                TaskCompletionSource<XModemResult> done = new TaskCompletionSource<XModemResult>();
                device.Application.ApplicationReceivedEvent += (sender, e) => done.SetResult(e.Result);
                device.Application.ReadAsync();
                // A block numbered neither as expected nor as the previous one makes the receiver
                // send CAN and report OutOfSync.
                Assert.Equal(XModemResult.OutOfSync, Wait(done));
            }
        }
    }
}
