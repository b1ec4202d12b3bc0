/*
 * Lists the serial ports, opens a handheld device on the port named by the first argument, prints
 * its identity, hand check, measurement and raw block sizes when it is valid, and then releases
 * it.
 */
using System;
using cyvora;

namespace example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Serial ports: " + string.Join(", ", SerialConnector.GetSerialportNames()));

            var device = new HandheldDevice(args[0], 0);
            if (device.Valid)
            {
                Console.WriteLine("Device " + device.Serialnumber + " on " + device.PortName);
                Console.WriteLine("Hand placed right: " + device.CheckHandrecognition());
                Console.WriteLine("Measurement: " + device.ExecuteMeasurement(1000));
                foreach (var block in device.GetMeasurementRawData())
                    Console.WriteLine("  block of " + block.Length + " bytes");
            }
            else
                Console.WriteLine(device.InBootloader ? "Device is in the bootloader" : "No valid device on " + args[0]);
            // Called on both branches, so the device is released even when it is invalid.
            device.CleanUp();
        }
    }
}
