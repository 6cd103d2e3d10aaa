// Stand-in for BASSASIO of un4seen's Bass.Net, which no package registry serves: it drives no sound device.
// Two stand-in devices can be initialised and their channels enabled, joined and started;
// the stand-in device never calls the ASIOPROC.
using System;

namespace Un4seen.BassAsio
{
    public delegate int ASIOPROC(bool input, int channel, IntPtr buffer, int length, IntPtr user);

    [Flags]
    public enum BASSASIOInit { BASS_ASIO_THREAD = 1 }

    public enum BASSASIOFormat { BASS_ASIO_FORMAT_FLOAT = 5 }

    public sealed class BASS_ASIO_DEVICEINFO
    {
        public string name;
        public string driver;
    }

    public sealed class BASS_ASIO_INFO
    {
        public string name;
        public int inputs;
        public int outputs;
    }

    public sealed class BassAsio
    {
        private static readonly BASS_ASIO_INFO[] devices =
        {
            new BASS_ASIO_INFO { name = "ASIO stand-in 1", outputs = 4, inputs = 2 },
            new BASS_ASIO_INFO { name = "ASIO stand-in 2", outputs = 2, inputs = 0 }
        };
        private static readonly bool[] initialized = new bool[devices.Length];
        private static int current = -1;

        public static BASS_ASIO_DEVICEINFO BASS_ASIO_GetDeviceInfo(int device)
        {
            if (device < 0 || device >= devices.Length)
                return null;
            return new BASS_ASIO_DEVICEINFO { name = devices[device].name, driver = "stand-in" };
        }

        public static bool BASS_ASIO_Init(int device, BASSASIOInit flags)
        {
            if (device < 0 || device >= devices.Length || initialized[device])
                return false;

            initialized[device] = true;
            current = device;
            return true;
        }

        public static bool BASS_ASIO_SetDevice(int device)
        {
            if (device < 0 || device >= devices.Length || !initialized[device])
                return false;

            current = device;
            return true;
        }

        public static BASS_ASIO_INFO BASS_ASIO_GetInfo()
        {
            return current < 0 ? null : devices[current];
        }

        public static double BASS_ASIO_GetRate()
        {
            // This is a fixed 44100 once a device is current, whereas BASSASIO reports the
            // driver's actual rate; Zone creates its mixer at this rate.
            return current < 0 ? 0 : 44100;
        }

        private static bool hasChannel(bool input, int channel)
        {
            return current >= 0 && channel >= 0 && channel < (input ? devices[current].inputs : devices[current].outputs);
        }

        public static bool BASS_ASIO_ChannelEnable(bool input, int channel, ASIOPROC proc, IntPtr user)
        {
            return hasChannel(input, channel);
        }

        public static bool BASS_ASIO_ChannelJoin(bool input, int channel, int channel2)
        {
            return hasChannel(input, channel) && hasChannel(input, channel2);
        }

        public static bool BASS_ASIO_ChannelSetFormat(bool input, int channel, BASSASIOFormat format)
        {
            return hasChannel(input, channel);
        }

        public static bool BASS_ASIO_ChannelSetVolume(bool input, int channel, float volume)
        {
            // The volume is ignored, whereas BASSASIO applies it, so Zone.Mute changes only the
            // Muted flag here.
            return hasChannel(input, channel);
        }

        public static bool BASS_ASIO_Start(int buflen, int threads)
        {
            return current >= 0;
        }
    }
}
