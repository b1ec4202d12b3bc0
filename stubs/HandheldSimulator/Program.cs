// Stand-in for the real handheld device (HandHeldUnit): starts one simulated handheld
// on a pseudo-terminal and serves it until stopped. Each line read on standard input
// presses the start button.
using System;
using System.Threading;

namespace HandheldSimulator
{
    public static class Program
    {
        public static void Main()
        {
            using (var device = new SimulatedHandheld())
            {
                Console.WriteLine(device.PortName);
                while (Console.ReadLine() != null)
                    device.PressStart();
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
