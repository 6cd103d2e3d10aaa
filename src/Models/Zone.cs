/*
 * Ties one stereo output pair of an ASIO device to a BASSmix mixer. The constructor creates a
 * float decoding mixer at the device's rate and registers AsioProc, which fills the device's
 * buffer from the mixer whenever the device asks. Id joins device and channel, so device 1,
 * channel 2 gives "1-2". Each method that touches the device first selects it with
 * BASS_ASIO_SetDevice, because BASSASIO calls act on the current device.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassAsio;
using Trace = System.Diagnostics.Trace;

namespace MzapService.Models
{
    // One stereo pair of an ASIO device's outputs, playing the mixer of its players.
    [Serializable]
    [DataContract]
    public class Zone
    {
        private int device;
        private int channel;
        /// <summary>
        /// The delegate is held in a field so the garbage collector cannot reclaim it while native
        /// code still calls it.
        /// </summary>
        private ASIOPROC asioProc;

        public Zone()
        {

        }

        public Zone(int device, int channel, string name)
        {
            this.device = device;
            this.channel = channel;
            this.Id = $"{device}-{channel}";
            this.Name = name;

            BassAsio.BASS_ASIO_SetDevice(device);
            // DECODE lets AsioProc pull data instead of BASS playing the mixer itself. NONSTOP
            // keeps the mixer producing silence while no source is playing, so the device is never
            // starved.
            this.Mixer = BassMix.BASS_Mixer_StreamCreate((int)BassAsio.BASS_ASIO_GetRate(), 2, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_MIXER_NONSTOP);
            asioProc = new ASIOPROC(AsioProc);
            BassAsio.BASS_ASIO_ChannelEnable(false, channel, asioProc, IntPtr.Zero);
            // Joining channel + 1 to channel makes the pair one stereo output fed by the single
            // AsioProc; for example, channel 2 drives outputs 2 and 3.
            BassAsio.BASS_ASIO_ChannelJoin(false, channel + 1, channel);
            BassAsio.BASS_ASIO_ChannelSetFormat(false, channel, BASSASIOFormat.BASS_ASIO_FORMAT_FLOAT);
            Trace.WriteLine($"{DateTime.Now} {this.Name} Zone::Zone() mixer: {this.Mixer}", PlayerLog.Debug);
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Muted { get; set; }

        [XmlIgnore]
        public int Mixer { get; private set; }

        // The device asks for the mixer's data.
        private int AsioProc(bool input, int channel, IntPtr buffer, int length, IntPtr user)
        {
            return Bass.BASS_ChannelGetData(this.Mixer, buffer, length);
        }

        public void Mute(bool mute)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} Zone::Mute() {mute}", PlayerLog.Debug);
            this.Muted = mute;
            BassAsio.BASS_ASIO_SetDevice(device);
            BassAsio.BASS_ASIO_ChannelSetVolume(false, channel, mute ? 0 : 1);
            // Both outputs of the pair are set: volume 0 when muted, 1 (full) otherwise.
            BassAsio.BASS_ASIO_ChannelSetVolume(false, channel + 1, mute ? 0 : 1);
        }
    }
}
