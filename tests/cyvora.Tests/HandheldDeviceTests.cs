/*
 * Drives HandheldDevice end to end against a SimulatedHandheld, which answers on the master side
 * of a pseudo-terminal whose slave path the device opens as its serial port. Each test sets the
 * simulator's switches before or between device calls: version text, serial CRC fault, bootloader
 * mode, hand placement, frame size, broken frame and send limit. It then checks the device's
 * results and what the simulator recorded, such as thresholds, firmware and the cancel byte. Calls
 * that could block on a silent simulator run in a Task with a bounded wait.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cyvora;
using cyvora.Utilities;
using HandheldSimulator;
using Xunit;

namespace cyvora.Tests
{
    // Each test runs the library against a simulated handheld on a pseudo-terminal.
    public class HandheldDeviceTests
    {
        /// <summary>
        /// Builds an update frame in the layout the simulator's bootloader parses: a two-byte
        /// big-endian length, then the payload and its CRC high byte first. For the payload 1..5
        /// the body is 7 bytes, so the frame starts 0, 7 and is 9 bytes long. The simulator accepts
        /// a body when the CRC over payload and checksum together is 0.
        /// </summary>
        private static byte[] Frame(byte[] payload)
        {
            var body = payload.Concat(Crc16Ccitt.Instance.ComputeChecksumBytes(payload)).ToArray();
            return new[] { (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray();
        }

        [Fact]
        public void Identify()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.True(device.Valid);
                Assert.False(device.InBootloader);
                Assert.Equal(sim.PortName, device.PortName);
                // The 14 hex digits after the six ASCII characters match in count the seven
                // further bytes of the simulated ident: five serial bytes and the two-byte serial
                // CRC.
                Assert.Matches("^CYV042[0-9A-F]{14}$", device.Serialnumber);
                device.CleanUp();
            }
            // The simulator answers 'V' only when VersionText is set, so this case and the first
            // cover both a silent and a replying version query in application mode.
            using (var sim = new SimulatedHandheld { VersionText = "fw 2.3, built 2026-03-03" })
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.False(device.InBootloader);
                Assert.True(device.Valid);
                device.CleanUp();
            }
            // WrongSerialCrc flips the low bit of the inner serial CRC only. The ident frame is
            // sealed afterwards, so its outer CRC still holds and only the serial check can fail.
            using (var sim = new SimulatedHandheld { WrongSerialCrc = true })
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.False(device.Valid);
                device.CleanUp();
            }
            // No simulator is behind this path. The constructor is expected to report the failure
            // through Valid, since an exception here would fail the test.
            Assert.False(new HandheldDevice("/dev/cyvora-no-such-port", 0).Valid);
        }

        [Fact]
        public void BootloaderDeviceIsNotValid()
        {
            // In bootloader mode the simulator answers only 'V', with a text. It reads any other
            // byte as the high byte of a frame length, so no ident frame comes back.
            using (var sim = new SimulatedHandheld { Bootloader = true })
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.True(device.InBootloader);
                Assert.False(device.Valid);
                device.CleanUp();
            }
        }

        [Fact]
        public void HandRecognition()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.True(device.CheckHandrecognition());
                // The simulated means with a hand placed are 1.2, 1500 and 3000. Only the first
                // argument differs between these two calls: 10 lies above 1.2 and 0.5 below it,
                // and the expected result flips with it.
                Assert.True(device.CheckHandrecognition(10, 1000, 5000));
                Assert.False(device.CheckHandrecognition(0.5f, 1000, 5000));
                // The simulator thread reads this switch live, so the next 'W' reply carries the
                // no-hand means 100, 80 and 50.
                sim.HandPlaced = false;
                Assert.False(device.CheckHandrecognition());
                device.CleanUp();
            }
        }

        [Fact]
        public void SendAutoHandRecognitionParameters()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                // The simulator reads the three floats as 12 raw bytes, stores them in Thresholds
                // and echoes them behind the length prefix 0, 12.
                Assert.True(device.SendAutoHandRecognitionParameters(5, 800, 4000));
                Assert.Equal(new[] { 5f, 800f, 4000f }, sim.Thresholds);
                // With SendLimit at 0 the simulator still reads the values, but its echo is cut to
                // nothing. The call runs in a Task so that a device waiting for the echo fails the
                // 8 s wait instead of hanging the test, and it must return false.
                sim.SendLimit = 0;
                var sending = Task.Run(() => device.SendAutoHandRecognitionParameters(5, 800, 4000));
                Assert.True(sending.Wait(8000) && !sending.Result);
                device.CleanUp();
            }
        }

        [Fact]
        public void Measurement()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                // Expected empty before any measurement has run.
                Assert.Empty(device.GetMeasurementRawData());
                Assert.True(device.ExecuteMeasurement(1000));
                var data = device.GetMeasurementRawData();
                // Each block length includes the frames' two-byte length prefix: the 26-byte ident
                // body + 2 = 28, the 42-byte hand-recognition body + 2 = 44, and three 64-byte
                // measurement bodies + 2 each = 198.
                Assert.Equal(new[] { 28, 44, 3 * 66 }, data.Select(block => block.Length));
                // The first two bytes of the measurement block, 0 and 64, are the simulator's
                // big-endian length prefix, so the raw data keeps the prefix.
                Assert.Equal(new byte[] { 0, 64 }, data[2].Take(2));
                device.CleanUp();
            }
            using (var sim = new SimulatedHandheld { MeasurementFrameSize = 1100 })
            {
                var device = new HandheldDevice(sim.PortName, 0, 2);
                Assert.True(device.ExecuteMeasurement(1000));
                // A 1100-byte body uses both length bytes (1100 = 0x044C). With the third
                // constructor argument at 2, the block is expected to hold two frames of 1102
                // bytes, although the simulator sends three.
                Assert.Equal(2 * 1102, device.GetMeasurementRawData()[2].Length);
                // Frame index 1, the second frame, gets its last CRC byte inverted, so that frame
                // fails its check.
                sim.BrokenFrame = 1;
                Assert.False(device.ExecuteMeasurement(1000));
                // The 1000-byte budget cuts the first 1102-byte frame short, and the simulator
                // sends nothing after it. The Task bounds the wait to 8 s, and the measurement
                // must fail.
                sim.SendLimit = 1000;
                var measuring = Task.Run(() => device.ExecuteMeasurement(1000));
                Assert.True(measuring.Wait(8000) && !measuring.Result);
                device.CleanUp();
            }
        }

        [Fact]
        public void SpecialCommand()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0, 3);
                // For 'Z' the simulator sends up to 100 64-byte measurement frames and waits 20 ms
                // for one byte after each. The first byte it gets is stored as CancelCommand and
                // ends the series.
                Assert.True(device.ExecuteSpecialCommand("Z", 300, true, "Q"));
                // 66 = 64-byte body + 2-byte length prefix.
                var frames = device.GetMeasurementRawData()[2].Length / 66;
                Assert.InRange(frames, 3, 30);
                // CancelCommand is set on the simulator thread, so this polls up to 20 × 50 ms = 1
                // s for it.
                for (var i = 0; i < 20 && sim.CancelCommand == null; i++)
                    Thread.Sleep(50);
                Assert.Equal("Q", sim.CancelCommand);

                Assert.True(device.ExecuteSpecialCommand("Z", 1000));
                // Without cancelling, the block is expected to hold three 66-byte frames, equal in
                // count to the third constructor argument, although the simulator goes on sending
                // up to 100.
                Assert.Equal(3 * 66, device.GetMeasurementRawData()[2].Length);
                device.CleanUp();
            }
        }

        [Fact]
        public void InstallUpdate()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                byte[] first = { 1, 2, 3, 4, 5 }, second = { 6, 7, 8 };
                // The simulator switches to bootloader mode on 'U' and answers 66. It acknowledges
                // each frame with 0 and, 20 ms later, with 6 when the CRC holds or 21 when it does
                // not. Only accepted payloads are appended to Firmware.
                Assert.True(device.InstallUpdate(Frame(first).Concat(Frame(second)).ToArray()));
                Assert.True(sim.Bootloader);
                Assert.Equal(first.Concat(second), sim.Firmware);

                var broken = Frame(first);
                // Inverting the last CRC byte makes the simulator answer 21 and append nothing.
                broken[broken.Length - 1] ^= 0xFF;
                Assert.False(device.InstallUpdate(broken));
                device.CleanUp();
            }
        }

        [Fact]
        public void ExternalStartCommand()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                Assert.False(device.CheckForExternalStartCommand());
                sim.PressStart();
                // PressStart writes an unsolicited 'M'. The pause lets it reach the slave side
                // before the check.
                Thread.Sleep(200);
                Assert.True(device.CheckForExternalStartCommand());
                // The start byte counts once, so the second check is expected to be false.
                Assert.False(device.CheckForExternalStartCommand());
                device.CleanUp();
            }
        }

        [Fact]
        public void CleanUpClosesThePort()
        {
            using (var sim = new SimulatedHandheld())
            {
                var device = new HandheldDevice(sim.PortName, 0);
                device.CleanUp();
                sim.PressStart();
                Thread.Sleep(200);
                // A start pressed after CleanUp is expected not to register.
                Assert.False(device.CheckForExternalStartCommand());
                // A fresh device on the same path must identify again, so the port is expected to
                // be free for reopening.
                var again = new HandheldDevice(sim.PortName, 0);
                Assert.True(again.Valid);
                again.CleanUp();
            }
        }
    }
}
