/*
 * Wraps one serial port to run a request-and-reply protocol with a device. Each query clears stale
 * input, writes a command string, then reads back blocks that carry a length prefix and a CRC. The
 * query methods hand off to block readers, which all build on ReadRawBlock, ReadRawData or
 * ReadRawDataPiecewise and the polling helper WaitForData. Firmware updates go through
 * SetInBooloader and SendUpdate, which send frames that start with their length and wait for an
 * acknowledgement after each frame. The port must be opened with Connect before any exchange, and
 * every call works on the same port and its buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using cyvora.Utilities;

namespace cyvora
{
    public class SerialConnector : IDisposable
    {
        /// <summary>
        /// Byte value that CheckUpdateResult accepts as a successful acknowledgement when it
        /// appears in either of the two reply bytes.
        /// </summary>
        private const int UpdateOk = 6;

        /// <summary>
        /// Byte value that SetInBooloader waits for after sending "U"; receiving it makes that
        /// method report success.
        /// </summary>
        private const int IsInBootloader = 66;

        /// <summary>
        /// Number of blocks that an "M" query and QueryRawBlocks read. When it is zero or negative,
        /// QueryRawBlock instead reads "M" blocks until one fails, while QueryRawBlocks reads none
        /// and returns an empty array.
        /// </summary>
        public int MeasurementBlockCount { get; set; }

        /// This private member is used to store the serial port object.
        private readonly SerialPort _serialPort;

        public static string[] GetSerialportNames()
        {
            return SerialPort.GetPortNames();
        }
        public string PortName
        {
            get
            {
                return _serialPort.PortName;
            }
        }

        // Description: Check if the current serial port is opened
        // Parameter: -
        // Return: Is opened
        public bool IsConnected
        {
            get
            {
                return _serialPort.IsOpen;
            }
        }
        /// <summary>
        /// The port is only configured here and is not opened until Connect, so every other port
        /// setting keeps the SerialPort default.
        /// </summary>
        public SerialConnector(string portname, int baudrate, int measurementBlocks)
        {
            _serialPort = new SerialPort {PortName = portname, BaudRate = baudrate};
            MeasurementBlockCount = measurementBlocks;
        }

        // Description: Open current serial port
        // Parameter: -
        // Return: Result of open action
        public bool Connect()
        {
            // Each caught failure of Open is logged and swallowed, so callers learn the outcome
            // only from the returned IsConnected value. ArgumentOutOfRangeException derives from
            // ArgumentException, so its catch has to come before the ArgumentException catch.
            try
            {
                Trace.WriteLine("Trying to open: " + PortName); 
                _serialPort.Open();
            }
            catch (UnauthorizedAccessException exc)
            {
                // Will be thrown if the port is already in use.
                Trace.WriteLine("ERROR: " + exc.Message);
            }
            catch (IOException exc)
            {
                // Will be thrown if the port does not exist.
                Trace.WriteLine("ERROR: " + exc.Message);
            }
            catch (InvalidOperationException exc)
            {
                // Will be thrown if the port is already opened.
                Trace.WriteLine("ERROR: " + exc.Message);
            }
            catch (ArgumentOutOfRangeException exc)
            {
                Trace.WriteLine("ERROR: " + exc.Message);
            }
            catch (ArgumentException exc)
            {
                Trace.WriteLine("ERROR: " + exc.Message);
            }

            return IsConnected;
        }

        // Description: Close current serial port
        // Parameter: -
        // Return: -
        public void Disconnect()
        {   
            // Checking first makes Disconnect do nothing on a port that never opened or is already
            // closed.
            if (IsConnected)
            {
                try
                {
                    _serialPort.Close();
                }
                catch (IOException e)
                {
                    Trace.WriteLine("ERROR: " + e.Message);
                }
            }
        }

        // Description: Empty the characters in the read-buffer. They
        //              were probably send independently before.
        // Parameter: -
        // Return: -
        private void EmptyBuffers()
        {
            // ReadExisting drains bytes that were already received, and the discards follow. This
            // keeps leftovers from an earlier exchange from being read as the two-byte length
            // prefix of the coming reply.
            _serialPort.ReadExisting();
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
        }

        // Description: Send a block identifier and return the raw data
        //              of the answer.
        // Parameter: blockIdentifier - Block identifier which is send.
        //            timeout - time to wait for an answer.
        // Return: The raw data
        public byte[] QueryRawBlock(string blockIdentifier, int timeout = -1)
        {
            EmptyBuffers();
            // The identifier is written as text, and its value also picks the reader. A timeout
            // that is zero or negative, such as the default -1, makes WaitForData wait with no
            // limit.
            _serialPort.Write(blockIdentifier);

            if (blockIdentifier == "M")
            {
                // A positive count reads exactly that many blocks and returns null if any block is
                // missing. Otherwise blocks are read until the first one fails, and whatever was
                // read by then is returned.
                if (MeasurementBlockCount > 0)
                    return  ReadMeasurementRawBlocks(timeout, MeasurementBlockCount);
                else
                    return ReadMeasurementRawBlocks(timeout);
            }
            else if (blockIdentifier == "V")
            {
                return ReadVersionRawBlock(timeout);
            }
            else
            {
                return ReadRawBlock(timeout);
            }
        }

        public byte[] QueryRawBlocks(string command, int timeout)
        {
            EmptyBuffers();
            _serialPort.Write(command);

            return ReadMeasurementRawBlocks(timeout, MeasurementBlockCount);
        }

        public byte[] QueryRawBlocksWithExternalTimeout(string command, string cancelCommand, int timeout)
        {
            EmptyBuffers();
            _serialPort.Write(command);

            // Blocks are collected until timeout milliseconds have passed or a read fails, and
            // then cancelCommand is written to the device.
            return ReadMeasurementRawBlocksWithExternalTimeout(timeout, cancelCommand);
        }

        
        // Description: Reads the fixed length version block of the serial port
        // Parameter: timeout - Time to wait for bytes
        // Return: version data
        private byte[] ReadVersionRawBlock(int timeout = -1)
        {
            // The 24 bytes received first are returned exactly as they are, with no length
            // handling and no CRC check. Each of the two waits gets the full timeout.
            if (!WaitForData(timeout, 2)) 
                return null;

            UInt16 versionLength = 24;

            if (!WaitForData(timeout, versionLength))
                return null;

            if (versionLength <= _serialPort.BytesToRead)
            {
                var version = new byte[versionLength];
                _serialPort.Read(version, 0, versionLength);
                return version;
            }
            return null;
        }

        private byte[] ReadRawBlock(int timeout = -1)
        {
            if (!WaitForData(timeout, 2))
            {
                Trace.WriteLine("Timeout in readRawBlock");
                return null;
            }

            var blockLengthBytes = new byte[2];
            _serialPort.Read(blockLengthBytes, 0, 2);

            // The length prefix is big-endian, so on little-endian hosts the bytes are swapped
            // before conversion; for example, bytes 0x01 0x2C give 300.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(blockLengthBytes);

            var blockLength = BitConverter.ToUInt16(blockLengthBytes, 0);

            // Blocks under 1024 bytes are waited for in full and read in one call. Longer ones go
            // to ReadRawDataPiecewise, which reads as the data arrives. A length of zero counts as
            // a failed block.
            if (blockLength < 1024)
            {
                if (blockLength == 0 || !WaitForData(timeout, blockLength))
                {
                    Trace.WriteLine("blockLength == 0 || !this.waitForData(timeout, blockLength): " + blockLength);
                    return null;
                }
                return ReadRawData(blockLength);
            }

            return ReadRawDataPiecewise(blockLength, timeout);
        }

        private byte[] ReadMeasurementRawBlocks(int timeout)
        {
            var resultList = new List<byte>();
            byte[] piece;
            int j = 0;
            try
            {
                // ReadRawBlock returns null on a timeout, a zero length or a CRC mismatch, and
                // that null ends the loop. With a timeout that is zero or negative, only a bad or
                // zero-length block can stop it.
                while ((piece = ReadRawBlock(timeout)) != null)
                {
                    resultList.AddRange(piece);
                    j++;
                }
                Trace.WriteLine("Blocks read: " + j); 
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("ArgumentNullException: " + e.Message + e.StackTrace);
                return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + e.StackTrace);
                return null;
            }
            // Handle null array before calling function
            return resultList.ToArray();
        }

        private byte[] ReadMeasurementRawBlocks(int timeout, int count)
        {
            var resultList = new List<byte>();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // A null block makes AddRange throw ArgumentNullException, which the catch
                    // below handles. One missing block therefore discards everything read so far
                    // and returns null.
                    byte[] block = this.ReadRawBlock(timeout);
                    resultList.AddRange(block);
                }
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("ArgumentNullException: " + e.Message + e.StackTrace);
                return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + e.StackTrace);
                return null;
            }
            // Handle null array before calling function
            return resultList.ToArray();
        }

        private byte[] ReadMeasurementRawBlocksWithExternalTimeout(int timeout, string timeoutCommand="X")
        {
            var resultList = new List<byte>();
            
            // TickCount counts milliseconds. Elapsed time is checked only between blocks, so a
            // block read that is in progress can run past the limit by up to its own timeout.
            int startTime = System.Environment.TickCount;
            try
            {
                while (System.Environment.TickCount - startTime < timeout)
                {
                    // A null block raises ArgumentNullException here too, but this catch treats it
                    // as the normal end. The cancel command is still sent and the partial data is
                    // returned, or null if nothing was read.
                    byte[] block = this.ReadRawBlock(timeout);
                    resultList.AddRange(block);
                }
                _serialPort.Write(timeoutCommand);
            }
            catch (ArgumentNullException)
            {
                _serialPort.Write(timeoutCommand);
                Trace.WriteLine("Timeout while reading.");
                if (resultList.Count == 0)
                    return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message + e.StackTrace);
                return null;
            }

            // Handle null array before calling function
            return resultList.ToArray();
        }

        
        // Description: Reads raw data from serialport
        // Parameter: blockLength - Number of bytes to read
        // Return: raw data
        private byte[] ReadRawData(UInt16 blockLength, bool withLength = true)
        {
            if (blockLength == 0) return null;

            // The caller has already waited for blockLength bytes. If fewer are buffered, nothing
            // is consumed and null is returned.
            if (blockLength <= _serialPort.BytesToRead)
            {
                var blockData = new byte[blockLength];
                _serialPort.Read(blockData, 0, blockLength);
                // The check passes when the CRC over all blockLength bytes is zero, which is true
                // for data followed by its own big-endian CRC as ComputeChecksumBytes produces it.
                // A block that fails the check has still been consumed from the port and is
                // dropped.
                if (Crc16Ccitt.Instance.ComputeChecksum(blockData) == 0)
                {
                    if (withLength)
                    {
                        // The length is put back in front, big-endian, so a 5-byte block comes
                        // back as 7 bytes: 0x00 0x05 followed by the five data bytes, the same
                        // form it had on the wire.
                        var returnData = BitConverter.GetBytes(blockLength);
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(returnData);
                        var returnBytes = new byte[returnData.Length + blockData.Length];
                        blockData.CopyTo(returnBytes, 2);
                        returnData.CopyTo(returnBytes, 0);
                        return returnBytes;
                    }

                    return blockData;
                }
                else
                {
                    Trace.WriteLine("Crc16Ccitt.Instance.ComputeChecksum(blockData) <> 0: " +
                                    Crc16Ccitt.Instance.ComputeChecksum(blockData));
                }
            }
            else
            {
                Trace.WriteLine("blockLength " + blockLength + " > this.serialPort.BytesToRead " +
                                _serialPort.BytesToRead);
            }
            return null;
        }

        private byte[] ReadRawDataPiecewise(UInt16 blockLength, int timeout, bool withLength = true)
        {
            var blockData = new byte[blockLength];
            int actualLength = 0;
            while (blockLength > actualLength)
            {
                if (!WaitForData(timeout, 1))
                    return null;
                // Each Read takes what is available, capped at 1024 bytes and at the count still
                // missing. The loop waits for at least one new byte on each pass, so the timeout
                // limits each gap in the data, not the whole block.
                actualLength += _serialPort.Read(blockData, actualLength, (blockLength - actualLength) > 1024 ? 1024 : (blockLength - actualLength));
            }
            // The CRC rule and the length prefix are the same as in ReadRawData, but a failed
            // check is not logged here.
            if (Crc16Ccitt.Instance.ComputeChecksum(blockData) == 0)
            {
                if (withLength)
                {
                    var returnData = BitConverter.GetBytes(blockLength);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(returnData);
                    var returnBytes = new byte[returnData.Length + blockData.Length];
                    blockData.CopyTo(returnBytes, 2);
                    returnData.CopyTo(returnBytes, 0);
                    return returnBytes;
                }

                return blockData;
            }
            return null;
        }

        /// <summary>
        /// Converts a big-endian two-byte length. On little-endian hosts the array passed in is
        /// reversed in place.
        /// </summary>
        private ushort ExtractBlockLength(byte[] blockLengthBytes)
        {
            if (BitConverter.IsLittleEndian)
                Array.Reverse(blockLengthBytes);

            return BitConverter.ToUInt16(blockLengthBytes, 0);
        }

        private bool CheckUpdateResult()
        {
            var response = new byte[2];
            // Waits up to four seconds for a two-byte reply. The byte swap below does not change
            // the outcome, because both positions are checked.
            if (!WaitForData(4000, 2))
                return false;
            _serialPort.Read(response, 0, 2);
            Console.WriteLine("checkUpdateResult2: " + response[0] + " " + response[1]);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(response);
            if (response[0] == UpdateOk || response[1] == UpdateOk)
                return true;
            return false;
        }

        public bool SendUpdate(byte[] data)
        {
            Thread.Sleep(1000);
            EmptyBuffers();
            var i = 0;
            while (i < data.Length)
            {
                var tmp = new byte[2];
                Array.Copy(data, i, tmp, 0, 2);
                // Each frame in data starts with a big-endian length that excludes its two length
                // bytes, so bytes 0x00 0x10 mean an 18-byte frame. data must consist exactly of
                // such frames. A frame that is not acknowledged is sent once more, and a second
                // failure ends the update with false.
                int updateBlockLength = this.ExtractBlockLength(tmp) + 2;
                var updateBlock = new byte[updateBlockLength];
                Array.Copy(data, i, updateBlock, 0, updateBlockLength);
                _serialPort.Write(updateBlock, 0, updateBlockLength);
                if (!CheckUpdateResult())
                {
                    _serialPort.Write(updateBlock, 0, updateBlockLength);
                    if (!CheckUpdateResult())
                        return false;
                }
                i += updateBlockLength;
            }
            return true;
        }

        public bool SetInBooloader()
        {
            EmptyBuffers();
            _serialPort.Write("U");
            // Polls for up to ten seconds, reading received bytes one at a time. Bytes that are
            // not IsInBootloader are consumed and skipped, and the first match ends both loops
            // with true.
            var start = DateTime.Now;
            var duration = (DateTime.Now - start).TotalMilliseconds;
            var inBootloaderMode = false;
            var answer = new byte[1];
            answer[0] = 0;

            while (!inBootloaderMode && duration < 10000)
            {
                while (_serialPort.BytesToRead >= 1 && !inBootloaderMode && duration < 10000)
                {
                    _serialPort.Read(answer, 0, 1);
                    duration = (DateTime.Now - start).TotalMilliseconds;
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(answer);

                    inBootloaderMode = answer[0] == IsInBootloader;
                }

                duration = (DateTime.Now - start).TotalMilliseconds;
                Thread.Sleep(25);
            }
            return inBootloaderMode;
        }
       

        private bool WaitForData(int timeout, int blockLength = 0)
        {
            var start = DateTime.Now;

            // Polls every 25 ms. A blockLength of 0 returns at once, and a timeout that is zero or
            // negative waits until enough bytes arrive, however long that takes.
            while (_serialPort.BytesToRead < blockLength)
            {
                Thread.Sleep(25);
                if (timeout > 0)
                {
                    var duration = (DateTime.Now - start).TotalMilliseconds;
                    if (duration > timeout)
                        return false;
                }
            }
            return true;
        }

        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        public void Dispose()
        {
            // Close first
            if (_serialPort.IsOpen)
            {
                // The port is closed and disposed only if it is open at the time of this call.
                _serialPort.Close();
                _serialPort.Dispose();
            }
        }

        public bool SendAutoHandRecognitionParameters(float dark, float brightLower, float brightUpper)
        {
            EmptyBuffers();
            // Each float is sent as four bytes in the host's byte order, with a 100 ms pause after
            // the command and after each value.
            _serialPort.Write("S");

            Thread.Sleep(100);
            _serialPort.Write(BitConverter.GetBytes(dark), 0, 4);
            Thread.Sleep(100);
            _serialPort.Write(BitConverter.GetBytes(brightLower), 0, 4);
            Thread.Sleep(100);
            _serialPort.Write(BitConverter.GetBytes(brightUpper), 0, 4);
            Thread.Sleep(100);

            byte[] returnData = new byte[14];
            if (!WaitForData(4000, 14))
                return false;
            _serialPort.Read(returnData, 0, 14);
            // The 14-byte reply is read as two leading bytes followed by three floats at offsets
            // 2, 6 and 10, which are compared with dark, lower and upper.
            float readDark = BitConverter.ToSingle(returnData, 2);
            float readLower = BitConverter.ToSingle(returnData, 6);
            float readUpper = BitConverter.ToSingle(returnData, 10);
            // Each value read back must be within 0.1 of the value sent; for example, dark 12.0
            // read back as 12.05 passes, while 12.2 fails.
            if ((Math.Abs(readDark - dark) < 0.1)
                && (Math.Abs(readLower - brightLower) < 0.1)
                && (Math.Abs(readUpper - brightUpper) < 0.1))
                return true;

            return false;
        }

        public bool CheckForExternalStartCommand()
        {
            // Does not block: it consumes at most one character, and any character other than 'M'
            // is read and dropped.
            if (_serialPort.BytesToRead > 0)
            {
                int value = _serialPort.ReadChar();
                if (value == 'M') 
                {
                    return true;
                }
            }
            return false;
        }
    }
}
