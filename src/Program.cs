using System;
using System.Diagnostics;
using System.Threading;
using Un4seen.Bass;

namespace MzapService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            // The "no sound" device: the streams are decoded into the zones' mixers, which the ASIO devices play.
            Bass.BASS_Init(0, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
