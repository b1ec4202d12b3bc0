using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace cyvora
{
    /// <summary>
    /// class represents a handheld device connected to the PC
    /// </summary>
    public class HandheldDevice
    {
        #region member variables

        private readonly SerialConnector _serialConnector;
        private bool _validated;
        private bool _bootloader;

        private HandrecognitionBlock _handrecognitionBlock;
        private byte[] _measurementBlocks;

        #endregion
   
        #region properties

        /// <summary>
        /// Gibt true zurück wenn das device validiert ist, ansonsten false.
        /// </summary>
        public bool Valid { get { return _validated; } }

        /// <summary>
        /// Liefert die Identifikation des device.
        /// </summary>
        public IdentBlock IdentBlock { get; private set; }

        /// <summary>
        /// Gibt True zurück wenn das device im Bootloader ist, ansonsten false.
        /// </summary>
        public bool InBootloader { get { return _bootloader; } }

        /// <summary>
        /// Liefert die Seriennummer der HandHeldUnit (nur abfragbar wenn das device validiert ist)
        /// </summary>
        public virtual string Serialnumber { get { return IdentBlock.Serialnumber; } }

        /// <summary>
        /// Der Port des device.
        /// </summary>
        public virtual string PortName
        {
            get
            {
                return _serialConnector.PortName;
            }
        }

        #endregion

        /// <summary>
        /// Returns an empty list unless the device was validated and a measurement or special
        /// command has delivered data. Otherwise the order is always ident block, hand recognition
        /// block, then the raw measurement bytes.
        /// </summary>
        public virtual List<byte[]> GetMeasurementRawData()
        {
            var rawData = new List<byte[]>();
            if (_validated && _measurementBlocks != null)
            {
                rawData.Add(StructureToByteArray(IdentBlock));
                rawData.Add(StructureToByteArray(_handrecognitionBlock));
                rawData.Add(_measurementBlocks);
            }
            return rawData;
        }


        /// <summary>
        /// A baudrate of 0 means the configured default_baudrate is used (2000000 unless
        /// overridden).
        /// </summary>
        public HandheldDevice(string portname, int baudrate = 0)
        {
            if(baudrate==0)
                baudrate = Properties.Settings.Default.default_baudrate;

            _serialConnector = new SerialConnector(portname, baudrate, 0);
            InitializeDevice();
        }

        public HandheldDevice(string portname, int baudrate = 0, int measurementBlocks = 0)
        {
            if (baudrate == 0)
                baudrate = Properties.Settings.Default.default_baudrate;

            _serialConnector = new SerialConnector(portname, baudrate, measurementBlocks);
            InitializeDevice();
        }


        /// <summary>
        /// Leaves _serialConnector null, so CleanUp and CheckForExternalStartCommand test for null
        /// before using it.
        /// </summary>
        protected HandheldDevice()
        {
        }


        ~HandheldDevice()
        {
            CleanUp();
        }

        /// <summary>
        /// Only a connector that is still connected is disconnected and disposed.
        /// </summary>
        public virtual void CleanUp()
        {
            if (_serialConnector != null && _serialConnector.IsConnected)
            {
                _serialConnector.Disconnect();
                _serialConnector.Dispose();
            }
        }

        /// <summary>
        /// Returns false without querying the device when there is no connector or it is not
        /// connected.
        /// </summary>
        public virtual bool CheckForExternalStartCommand()
        {
            return (_serialConnector != null 
                && _serialConnector.IsConnected
                && _serialConnector.CheckForExternalStartCommand());
        }

        /// <summary>
        /// Versetzt das device in den Bootloader.
        /// </summary>
        /// <returns>true wenn operation erfolgreich, ansonsten false</returns>
        private bool SetInBootloader()
        {
            // device is already in the bootloader
            if (_bootloader)
                return true;

            // The result is kept in _bootloader, so once this succeeds, later calls return true
            // without sending again.
            _bootloader = _serialConnector.SetInBooloader();

            return _bootloader;
        }

        /// <summary>
        /// Überprüft, ob im bootloader.
        /// </summary>
        /// <returns></returns>
        private bool CheckBootloader()
        {
            var inBootloader = false;

            // A null timestamp means no block could be read, because ReadBlock then returns a
            // default struct.
            var version = ReadBlock<BootloaderVersionBlock>("V",2000);
            if (version.timestamp == null)
                return false;

            try
            {
                DateTime dt;
                // Only a timestamp in exactly this format counts as the bootloader. Because the
                // culture is invariant, it must use English three-letter day and month names, for
                // example "Mon Jan 05 14:03:22 2015". Anything else gives false.
                inBootloader = DateTime.TryParseExact(version.timestamp, "ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            }
            catch (FormatException)
            {
                inBootloader = false;
            }

            return inBootloader;
        }

        /// <summary>
        /// Verbindet mit der HandHeldUnit und erhält  Identifikation. Bei erfolgreicher Identifikation, wird das device validiert, 
        /// sonst bleibt "Valid" auf false 
        /// </summary>
        private void InitializeDevice()
        {
            // connect to the device
            if (!_serialConnector.Connect())
                return;

            // The bootloader check must come first. A device in the bootloader never has its ident
            // read, so Valid stays false and IdentBlock stays default.
            _bootloader = CheckBootloader();

            // bootloader detected stop here
            if (_bootloader)
            {
                return;
            }

            var identBlock = ReadBlock<IdentBlock>("I", 2000);

            // null: no block can be read from the device
            // crc != 0: a crc over the serialnumber and the Checksum returns not zero (bad ident)
            if (identBlock.serial != null && Utilities.Crc16Ccitt.Instance.ComputeChecksum(identBlock.serial) == 0)
            {
                // IdentBlock is only set here. On an unvalidated device it is a default struct
                // whose serial is null, so Serialnumber returns null.
                IdentBlock = identBlock;

                // device validated
                _validated = true;
            }
        }


        /// <summary>
        /// Prüft die Einlage im HandHeldDevice.
        /// Validiert das handhanderkennung block (W). Beim success, wird HandhanderkennungByte values auf true gesetzt.
        /// </summary>
        /// <returns>True wenn happy ending, sonst false</returns>
        public virtual bool CheckHandrecognition()
        {
            // The block is kept for GetMeasurementRawData, even if the checks below fail.
            _handrecognitionBlock = ReadBlock<HandrecognitionBlock>("W", 2000);

            // Logs ratios as percentages. For example, value3_mean 750 with hr_limit3_lower 500
            // logs 150.0%.
            var str = @"Values: {0:#.0} ({1:0.0%}) {2:#.0} ({3:0.0%})";
            Trace.WriteLine(string.Format(str,
                _handrecognitionBlock.value1_mean,
                Properties.Settings.Default.hr_limit1_upper / _handrecognitionBlock.value1_mean, 
                _handrecognitionBlock.value3_mean,
                _handrecognitionBlock.value3_mean / Properties.Settings.Default.hr_limit3_lower));

            // Each limit pair is skipped when both bounds are 0, so with all limits at 0 the
            // result is always true. Bounds are inclusive. Defaults check value1 in 0..2, skip
            // value2, and check value3 in 500..6000. A failed read gives zero values, which fail
            // the default value3 check.
            var validated = true;

            // check if value for hand recognition 1 is inbetween the eternal upper and lower threshold
            if (Properties.Settings.Default.hr_limit1_lower != 0 || Properties.Settings.Default.hr_limit1_upper != 0)
            {
                var check1 = _handrecognitionBlock.value1_mean >= Properties.Settings.Default.hr_limit1_lower && _handrecognitionBlock.value1_mean <= Properties.Settings.Default.hr_limit1_upper;
                validated = validated && check1;
            }

            // check if value for hand recognition 2 is inbetween the eternal upper and lower threshold
            if (Properties.Settings.Default.hr_limit2_lower != 0 || Properties.Settings.Default.hr_limit2_upper != 0)
            {
                var check2 = _handrecognitionBlock.value2_mean >= Properties.Settings.Default.hr_limit2_lower && _handrecognitionBlock.value2_mean <= Properties.Settings.Default.hr_limit2_upper;
                validated = validated && check2;           
            }
            
            // check if value for hand recognition 3 is inbetween the eternal upper and lower threshold
            if (Properties.Settings.Default.hr_limit3_lower != 0 || Properties.Settings.Default.hr_limit3_upper != 0)
            {
                var check3 = _handrecognitionBlock.value3_mean >= Properties.Settings.Default.hr_limit3_lower && _handrecognitionBlock.value3_mean <= Properties.Settings.Default.hr_limit3_upper;
                validated = validated && check3;
            }
            return validated;
        }

        /// <summary>
        /// Uses the given thresholds instead of the settings. value1 must be at most the dark
        /// threshold, value3 must lie inclusively between the bright bounds, and value2 is not
        /// checked. The trace still uses the settings limits.
        /// </summary>
        public virtual bool CheckHandrecognition(float measurementThresholdDark, float measurementThresholdBrightLower, float measurementThresholdBrightUpper)
        {
            _handrecognitionBlock = ReadBlock<HandrecognitionBlock>("W", 2000);

            var str = @"Values: {0:#.0} ({1:0.0%}) {2:#.0} ({3:0.0%})";
            Trace.WriteLine(string.Format(str,
                _handrecognitionBlock.value1_mean,
                Properties.Settings.Default.hr_limit1_upper / _handrecognitionBlock.value1_mean,
                _handrecognitionBlock.value3_mean,
                _handrecognitionBlock.value3_mean / Properties.Settings.Default.hr_limit3_lower));

            var hrValidated = _handrecognitionBlock.value1_mean <= measurementThresholdDark;
            hrValidated &= _handrecognitionBlock.value3_mean >= measurementThresholdBrightLower;
            hrValidated &= _handrecognitionBlock.value3_mean <= measurementThresholdBrightUpper;

            return hrValidated;
        }


        /// <summary>
        /// Führt die Messung durch.
        /// Validiert das Messung-Block (M).
        /// </summary>
        /// <param name="timeout">Parameter für die maximale Millisekunden, welche das Device abwartet dass eine Messung ausgelöst wird. 
        /// Wenn kein Wert für Timoeut an die Methode gegeben wird, wird der defaultwert von SerialPort verwendet.</param>
        /// <returns>True wenn happy ending, sonst false</returns>
        public virtual bool ExecuteMeasurement(int timeout)
        {
            // Overwrites earlier measurement data even on failure. A null result also empties what
            // GetMeasurementRawData returns.
            _measurementBlocks = _serialConnector.QueryRawBlock("M", timeout);

            if (_measurementBlocks == null)
                return false;

            return true;
        }

        /// <summary>
        /// Führt einen speziellen Befehl am device aus
        /// Validiert das Messung-Block (Z).
        /// </summary>
        /// <param name="command">Der auszuführende Befehl</param>
        /// <param name="timeout">Parameter für die maximale Millisekunden, welche das Device abwartet dass eine Messung ausgelöst wird. 
        /// Wenn kein Wert für Timoeut an die Methode gegeben wird, wird der defaultwert von SerialPort verwendet.</param>
        /// <param name="externalTimeout"></param>
        /// <param name="externalTimeoutCommand"></param>
        /// <returns>True wenn happy ending, sonst false</returns>
        public virtual bool ExecuteSpecialCommand(string command, int timeout = -1, bool externalTimeout = false, string externalTimeoutCommand = null)
        {
            // The external timeout path is taken only when all three conditions hold. Otherwise
            // the plain query runs with the same timeout and externalTimeoutCommand is ignored,
            // which always happens with the default timeout of -1.
            if (externalTimeout && timeout > 0 && externalTimeoutCommand != null)
            {
                _measurementBlocks = _serialConnector.QueryRawBlocksWithExternalTimeout(command, externalTimeoutCommand, timeout);
            }
            else
            {
                _measurementBlocks = _serialConnector.QueryRawBlocks(command, timeout);
            }

            if (_measurementBlocks == null)
                return false;

            return true;
        }

        /// <summary>
        /// Setzt die automatischen Parameter für das Hand-Recognition.
        /// </summary>
        /// <param name="dark">Helligkeit, "Hand nicht erkannt-bereich"</param>
        /// <param name="brightLower">Helligkeit <see cref="brightUpper"/>, untere Grenze für die Hand Erkennung</param>
        /// <param name="brightUpper">Helligkeit <see cref="brightLower"/>, obere Grenze für die Hand Erkennung</param>
        /// <returns></returns>
        public bool SendAutoHandRecognitionParameters(float dark, float brightLower, float brightUpper)
        {
            // Logs only on success.
            if (!_serialConnector.SendAutoHandRecognitionParameters(dark, brightLower, brightUpper))
                return false;

            Trace.WriteLine(string.Format("Successfully sent hand recognition thresholds: {0}, {1}, {2}", dark, brightLower, brightUpper));
            return true;
        }


        /// <summary>
        /// Installiert ein  Update auf  die  <c>HandHeldUnit</c>
        /// </summary>
        /// <param name="update">Das Firmware-Update</param>
        /// <returns>true wenn operation erfolgreich, ansonsten false</returns>
        public virtual bool InstallUpdate(byte[] update)
        {
            // The update is never sent unless the device is in the bootloader first.
            if (!SetInBootloader())
                return false;

            return _serialConnector.SendUpdate(update);
        }

        /// <summary>
        /// Liest einen Informationsblock von der HandHeldUnit und konvertiert die Block zu ein Structure<T><c>T</c> .
        /// </summary>
        /// <typeparam name="T">Ein beliebibger Structure-Typ..</typeparam>
        /// <param name="blockIdentifier">Der Blockbezeichner.</param>
        /// <param name="timeout">Parameter für die maximale Millisekunden, welche das Device abwartet dass eine Messung ausgelöst wird. 
        /// Wenn kein Wert für Timoeut an die Methode gegeben wird, wird der defaultwert von SerialPort verwendet.</param>
        /// <returns>Der Block.</returns>
        private T ReadBlock<T>(string blockIdentifier, int timeout = -1) where T: struct
        {
            // Returns a default T (null arrays and strings, zero numbers) when the connector is
            // not connected or no data arrives. Callers detect this by testing those fields for
            // null.
            if (_serialConnector.IsConnected)
            {
                var data = _serialConnector.QueryRawBlock(blockIdentifier, timeout);
                if (data != null)
                    return ByteArrayToStructure<T>(data);
            }
            return new T();
        }


        /// <summary>
        /// Konvertiert ein Byte-Array  zu einen Structure-Type <c>T</c>.
        /// </summary>
        /// <typeparam name="T">Der Structure-Typ</typeparam>
        /// <param name="bytes">Das Byte-Array</param>
        /// <returns>Der Structure-Typ</returns>
        private T ByteArrayToStructure<T>(byte[] bytes) where T: struct
        {
            try
            {
                // Pinning keeps the array from moving while PtrToStructure reads it. The array
                // must hold at least the marshalled size of T, and any bytes beyond that are
                // ignored.
                GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                T structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
                handle.Free();
                return structure;
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("ArgumentNullException: " + e.Message + e.StackTrace);
            }catch (ArgumentException e)
            {
                Trace.WriteLine("ArgumentException: " + e.Message + e.StackTrace);
            }catch (InvalidOperationException e)
            {
                Trace.WriteLine("InvalidOperationException: " + e.Message + e.StackTrace);
            }
            // Conversion errors are only logged and give the same default T as a failed read.
            return new T();
        }

        /// <summary>
        /// Konvertiert Type <c>T</c> zu byte[].
        /// </summary>
        /// <typeparam name="T">Type T</typeparam>
        /// <param name="str">Des structur</param>
        /// <returns>byte-array</returns>
        public static byte[] StructureToByteArray<T>(T str) where T: struct
        {
            try
            {
                // The marshalled size follows the struct layout. For IdentBlock it is
                // 2+13+1+6+2+1+1+2 = 28 bytes.
                int size = Marshal.SizeOf(str);
                byte[] arr = new byte[size];

                IntPtr ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(str, ptr, true);
                Marshal.Copy(ptr, arr, 0, size);
                Marshal.FreeHGlobal(ptr);
                return arr;
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("ArgumentNullException: " + e.Message + e.StackTrace);
            }
            catch (OutOfMemoryException e)
            {
                Trace.WriteLine("OutOfMemoryException: " + e.Message + e.StackTrace);
            }catch (ArgumentException e)
            {
                Trace.WriteLine("ArgumentException: " + e.Message + e.StackTrace);
            }
            // Null on any caught failure, so callers of GetMeasurementRawData may receive null
            // entries.
            return null;
        }
    }
}
