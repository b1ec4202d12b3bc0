// Stand-in for the real handheld device (HandHeldUnit): a simulated handheld on a Linux
// pseudo-terminal. The library opens PortName like any serial port; this class answers
// on the master side following the protocol that SerialConnector and HandheldDevice speak.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using cyvora.Utilities;

namespace HandheldSimulator
{
    public sealed class SimulatedHandheld : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeout);

        private readonly int _master, _slave;
        private readonly Thread _thread;
        private readonly object _writeLock = new object();
        private volatile bool _running = true;

        public string PortName { get; private set; }

        // Switches
        public bool Bootloader { get; set; }
        public bool HandPlaced { get; set; } = true;
        public int MeasurementFrames { get; set; } = 3;
        public int MeasurementFrameSize { get; set; } = 64;
        public bool WrongSerialCrc { get; set; }
        public int BrokenFrame { get; set; } = -1;
        public string VersionText { get; set; }
        public int SendLimit { get; set; } = int.MaxValue;

        // What the device received
        public float[] Thresholds { get; private set; }
        public List<byte> Firmware { get; } = new List<byte>();
        public string CancelCommand { get; private set; }

        public SimulatedHandheld()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public void PressStart()
        {
            Send(new[] { (byte)'M' });
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            close(_slave);
            close(_master);
        }

        // Appends the CRC of the content (all but the last two bytes) to the body, high byte first.
        private static byte[] Seal(byte[] body)
        {
            var crc = Crc16Ccitt.Instance.ComputeChecksum(body, 0, body.Length - 2);
            body[body.Length - 2] = (byte)(crc >> 8);
            body[body.Length - 1] = (byte)crc;
            return body;
        }

        private void SendFrame(byte[] body)
        {
            var frame = new byte[body.Length + 2];
            frame[0] = (byte)(body.Length >> 8);
            frame[1] = (byte)body.Length;
            body.CopyTo(frame, 2);
            Send(frame);
        }

        private void Send(byte[] data)
        {
            lock (_writeLock)
            {
                if (data.Length > SendLimit)
                    Array.Resize(ref data, SendLimit);
                SendLimit -= data.Length;
                for (var done = 0; done < data.Length;)
                {
                    var rest = new byte[data.Length - done];
                    Array.Copy(data, done, rest, 0, rest.Length);
                    var n = (int)write(_master, rest, rest.Length);
                    if (n <= 0)
                        return;
                    done += n;
                }
            }
        }

        // Reads count bytes, waiting at most timeout ms for each; null when none came or the device stops.
        private byte[] Receive(int count, int timeout = -1)
        {
            var data = new byte[count];
            var got = 0;
            while (got < count && _running)
            {
                var fds = new PollFd { fd = _master, events = POLLIN };
                var ready = poll(ref fds, 1, timeout < 0 ? 50 : timeout);
                if (ready > 0 && (fds.revents & POLLIN) != 0)
                {
                    var piece = new byte[count - got];
                    var n = (int)read(_master, piece, piece.Length);
                    if (n > 0)
                    {
                        Array.Copy(piece, 0, data, got, n);
                        got += n;
                    }
                }
                else if (timeout >= 0)
                    return null;
            }
            return got == count ? data : null;
        }

        private void Serve()
        {
            byte[] command;
            while ((command = Receive(1)) != null)
            {
                if (Bootloader)
                    ServeBootloader(command[0]);
                else
                    ServeApplication((char)command[0]);
            }
        }

        private void ServeBootloader(byte first)
        {
            if (first == 'V')
            {
                var built = new DateTime(2026, 3, 3, 10, 20, 30);
                Send(Encoding.ASCII.GetBytes(built.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)));
                return;
            }
            var second = Receive(1);
            if (second == null)
                return;
            var body = Receive((first << 8) | second[0]);
            if (body == null)
                return;
            var ok = body.Length >= 2 && Crc16Ccitt.Instance.ComputeChecksum(body) == 0;
            if (ok)
                Firmware.AddRange(new ArraySegment<byte>(body, 0, body.Length - 2));
            // the answer comes byte by byte, as from a slow device
            Send(new byte[] { 0 });
            Thread.Sleep(20);
            Send(new byte[] { (byte)(ok ? 6 : 21) });
        }

        private void ServeApplication(char command)
        {
            switch (command)
            {
                case 'V':
                    if (VersionText != null)
                        Send(Encoding.ASCII.GetBytes(VersionText));
                    break;
                case 'I':
                    SendFrame(IdentBody());
                    break;
                case 'W':
                    SendFrame(HandRecognitionBody());
                    break;
                case 'M':
                    for (var i = 0; i < MeasurementFrames; i++)
                        SendFrame(MeasurementBody(i));
                    break;
                case 'S':
                    var values = Receive(12);
                    if (values == null)
                        return;
                    Thresholds = new[] { BitConverter.ToSingle(values, 0), BitConverter.ToSingle(values, 4), BitConverter.ToSingle(values, 8) };
                    var answer = new byte[14];
                    answer[1] = 12;
                    values.CopyTo(answer, 2);
                    Send(answer);
                    break;
                case 'U':
                    Bootloader = true;
                    Send(new byte[] { 66 });
                    break;
                case 'Z':
                    for (var i = 0; i < 100; i++)
                    {
                        SendFrame(MeasurementBody(i));
                        var cancel = Receive(1, 20);
                        if (cancel != null)
                        {
                            CancelCommand = Encoding.ASCII.GetString(cancel);
                            break;
                        }
                    }
                    break;
            }
        }

        // serial[13] (6 ASCII characters, 5 bytes, CRC of those 11), license, BT_MAC[6],
        // fw_version (little-endian), update_runnumber, backup, crc
        private byte[] IdentBody()
        {
            var body = new byte[26];
            Encoding.ASCII.GetBytes("CYV042").CopyTo(body, 0);
            for (var i = 6; i < 11; i++)
                body[i] = (byte)(0x10 * i + 1);
            var serialCrc = (ushort)(Crc16Ccitt.Instance.ComputeChecksum(body, 0, 11) ^ (WrongSerialCrc ? 1 : 0));
            body[11] = (byte)(serialCrc >> 8);
            body[12] = (byte)serialCrc;
            body[13] = 1;
            for (var i = 0; i < 6; i++)
                body[14 + i] = (byte)(0xA0 + i);
            BitConverter.GetBytes((ushort)0x0203).CopyTo(body, 20);
            body[22] = 7;
            return Seal(body);
        }

        // six little-endian floats (value1..3 mean and stddev), 16 backup bytes, crc
        private byte[] HandRecognitionBody()
        {
            var values = HandPlaced ? new[] { 1.2f, 0.3f, 1500f, 20f, 3000f, 45f } : new[] { 100f, 4f, 80f, 3f, 50f, 2f };
            var body = new byte[42];
            for (var i = 0; i < values.Length; i++)
                BitConverter.GetBytes(values[i]).CopyTo(body, 4 * i);
            return Seal(body);
        }

        private byte[] MeasurementBody(int index)
        {
            var body = new byte[MeasurementFrameSize];
            for (var i = 0; i < body.Length - 2; i++)
                body[i] = (byte)(index * 31 + i);
            Seal(body);
            if (index == BrokenFrame)
                body[body.Length - 1] ^= 0xFF;
            return body;
        }
    }
}
