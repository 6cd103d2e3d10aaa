// Stand-in for un4seen's Bass.Net (Bass.Net.dll), which no package registry serves: it plays no sound.
// It opens files and URLs, tells their format and tags, and keeps handles, mixers and syncs,
// with the real library's names and signatures, so that the real Bass.Net drops in on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Un4seen.Bass
{
    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);
    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);

    [Flags]
    public enum BASSFlag
    {
        BASS_SAMPLE_FLOAT = 0x100, BASS_MIXER_MATRIX = 0x10000, BASS_MIXER_NONSTOP = 0x20000,
        BASS_STREAM_DECODE = 0x200000, BASS_STREAM_STATUS = 0x800000, BASS_UNICODE = int.MinValue
    }

    [Flags]
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }

    public enum BASSActive { BASS_ACTIVE_STOPPED = 0, BASS_ACTIVE_PLAYING = 1, BASS_ACTIVE_STALLED = 2, BASS_ACTIVE_PAUSED = 3 }

    public enum BASSError
    {
        BASS_OK = 0, BASS_ERROR_FILEOPEN = 2, BASS_ERROR_HANDLE = 5, BASS_ERROR_INIT = 8,
        BASS_ERROR_NOTAVAIL = 37, BASS_ERROR_FILEFORM = 41
    }

    [Flags]
    public enum BASSSync { BASS_SYNC_END = 2, BASS_SYNC_META = 4, BASS_SYNC_WMA_CHANGE = 0x10100, BASS_SYNC_MIXTIME = 0x40000000 }

    public enum BASSMode { BASS_POS_BYTES = 0 }

    public enum BASSAttribute { BASS_ATTRIB_VOL = 2 }

    public enum BASSTag { BASS_TAG_META = 5 }

    public enum BASSStreamFilePosition
    {
        BASS_FILEPOS_CURRENT = 0, BASS_FILEPOS_DOWNLOAD = 1, BASS_FILEPOS_END = 2, BASS_FILEPOS_BUFFER = 5,
        BASS_FILEPOS_WMA_BUFFER = 1000
    }

    public enum BASSChannelType
    {
        BASS_CTYPE_UNKNOWN = 0, BASS_CTYPE_STREAM_OGG = 0x10002, BASS_CTYPE_STREAM_MP3 = 0x10005,
        BASS_CTYPE_STREAM_WMA = 0x10300, BASS_CTYPE_STREAM_MIXER = 0x10800, BASS_CTYPE_STREAM_SPLIT = 0x10801,
        BASS_CTYPE_STREAM_FLAC = 0x10900, BASS_CTYPE_STREAM_WAV_PCM = 0x50001
    }

    public sealed class BASS_CHANNELINFO
    {
        public BASSChannelType ctype;
    }

    public sealed class Bass
    {
        // A stream, mixer or split stream of the stand-in.
        internal class Channel
        {
            public BASSChannelType ctype;
            public long length = -1;
            public long read;
            public string[] http;
            public int mixer;
            public HashSet<int> syncs = new HashSet<int>();
        }

        private static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        private static int lastHandle = 0;
        private static bool initialized = false;
        /// <summary>
        /// There is one error code for the whole process. BASS keeps it per thread, so here a call
        /// on another thread can overwrite it before BASS_ErrorGetCode reads it.
        /// </summary>
        private static BASSError lastError = BASSError.BASS_OK;

        /// <summary>
        /// Device, frequency and flags are ignored, and every call succeeds, even a repeat that
        /// BASS would refuse as already initialised.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            initialized = true;
            lastError = BASSError.BASS_OK;
            return true;
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return lastError;
        }

        internal static int error(BASSError code)
        {
            lastError = code;
            return 0;
        }

        internal static int add(Channel channel)
        {
            if (!initialized)
                return error(BASSError.BASS_ERROR_INIT);

            lock (channels)
            {
                channels[++lastHandle] = channel;
                lastError = BASSError.BASS_OK;
                return lastHandle;
            }
        }

        internal static Channel get(int handle)
        {
            lock (channels)
            {
                Channel channel;
                channels.TryGetValue(handle, out channel);
                lastError = channel == null ? BASSError.BASS_ERROR_HANDLE : BASSError.BASS_OK;
                return channel;
            }
        }

        // The format that the first bytes of a file or a body show.
        private static BASSChannelType format(byte[] head)
        {
            string magic = Encoding.ASCII.GetString(head, 0, 12);
            if (magic.StartsWith("RIFF") && magic.Substring(8) == "WAVE")
                return BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM;
            if (magic.StartsWith("OggS"))
                return BASSChannelType.BASS_CTYPE_STREAM_OGG;
            if (magic.StartsWith("fLaC"))
                return BASSChannelType.BASS_CTYPE_STREAM_FLAC;
            if (magic.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))
                return BASSChannelType.BASS_CTYPE_STREAM_MP3;
            return BASSChannelType.BASS_CTYPE_UNKNOWN;
        }

        /// <summary>
        /// Offset, length and flags are ignored, whereas BASS uses them to open part of a file or
        /// to make a decoding stream.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            Channel channel = new Channel();
            byte[] head = new byte[12];
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    channel.length = channel.read = stream.Length;
                    stream.Read(head, 0, head.Length);
                }
            }
            catch (Exception)
            {
                return error(BASSError.BASS_ERROR_FILEOPEN);
            }

            channel.ctype = format(head);
            if (channel.ctype == BASSChannelType.BASS_CTYPE_UNKNOWN)
                return error(BASSError.BASS_ERROR_FILEFORM);
            return add(channel);
        }

        // A real GET of the URL; only the first block of the body is read, or a third of a body of known length.
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            // The DOWNLOADPROC is never called, whereas BASS passes it the downloaded data.
            Channel channel = new Channel();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    channel.length = response.ContentLength;
                    channel.http = response.Headers.AllKeys.Select(a => $"{a}: {response.Headers[a]}").ToArray();
                    byte[] block = new byte[65536];
                    int count;
                    do
                    {
                        count = body.Read(block, 0, block.Length);
                        if (channel.read == 0)
                            channel.ctype = format(block);
                        channel.read += count;
                    }
                    while (count > 0 && channel.read * 3 <= channel.length);
                    request.Abort();
                }
            }
            catch (Exception)
            {
                return error(BASSError.BASS_ERROR_FILEOPEN);
            }
            return add(channel);
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (channels)
            {
                return get(handle) != null && channels.Remove(handle);
            }
        }

        /// <summary>
        /// Any live handle reports PLAYING, even where BASS would report stopped, stalled or
        /// paused.
        /// </summary>
        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            return get(handle) != null ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
        }

        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            Channel channel = get(handle);
            return channel == null ? null : new BASS_CHANNELINFO { ctype = channel.ctype };
        }

        // The stand-in never reaches a stream's end, so no sync ever fires.
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            Channel channel = get(handle);
            if (channel == null)
                return 0;

            lock (channels)
            {
                channel.syncs.Add(++lastHandle);
                return lastHandle;
            }
        }

        public static bool BASS_ChannelRemoveSync(int handle, int sync)
        {
            Channel channel = get(handle);
            return channel != null && channel.syncs.Remove(sync);
        }

        /// <summary>
        /// The position is ignored and nothing seeks, unlike BASS.
        /// </summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos, BASSMode mode)
        {
            return get(handle) != null;
        }

        /// <summary>
        /// The value is ignored, so volume changes have no effect, unlike BASS.
        /// </summary>
        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            return get(handle) != null;
        }

        // Silence: the stand-in decodes nothing.
        public static int BASS_ChannelGetData(int handle, IntPtr buffer, int length)
        {
            if (get(handle) == null)
                return -1;

            Marshal.Copy(new byte[length], 0, buffer, length);
            return length;
        }

        public static long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode)
        {
            Channel channel = get(handle);
            if (channel == null)
                return -1;

            switch (mode)
            {
                case BASSStreamFilePosition.BASS_FILEPOS_END:
                    return channel.length;
                case BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD:
                case BASSStreamFilePosition.BASS_FILEPOS_BUFFER:
                    return channel.read;
                // This is always 0, whereas BASS gives the decoder's current position in the file.
                case BASSStreamFilePosition.BASS_FILEPOS_CURRENT:
                    return 0;
            }
            error(BASSError.BASS_ERROR_NOTAVAIL);
            return -1;
        }

        public static string[] BASS_ChannelGetTagsHTTP(int handle)
        {
            return get(handle)?.http;
        }

        public static string[] BASS_ChannelGetTagsICY(int handle)
        {
            string[] tags = BASS_ChannelGetTagsHTTP(handle)?.Where(a => a.StartsWith("icy-", StringComparison.OrdinalIgnoreCase)).ToArray();
            return tags != null && tags.Length > 0 ? tags : null;
        }

        // No metadata stream: these find nothing.
        public static string[] BASS_ChannelGetTagsMETA(int handle)
        {
            return null;
        }

        public static string[] BASS_ChannelGetTagsOGG(int handle)
        {
            return null;
        }

        public static IntPtr BASS_ChannelGetTags(int handle, BASSTag tags)
        {
            return IntPtr.Zero;
        }
    }
}
