// Stand-in for the add-ons of un4seen's Bass.Net (BASSmix, tags, WMA), which no package registry serves:
// it plays no sound. Mixers and split streams are handles that know their sources; tags come from
// a file's ID3v1 tag or name and from a stream's icy-* headers; there is no WMA decoder.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Un4seen.Bass.AddOn.Mix
{
    public sealed class BassMix
    {
        /// <summary>
        /// Frequency, channel count and flags are ignored. Unlike BASSmix, this mixer mixes
        /// nothing: it is only a handle that its sources' mixer fields point to.
        /// </summary>
        public static int BASS_Mixer_StreamCreate(int freq, int chans, BASSFlag flags)
        {
            return Bass.add(new Bass.Channel { ctype = BASSChannelType.BASS_CTYPE_STREAM_MIXER });
        }

        public static int BASS_Split_StreamCreate(int channel, BASSFlag flags, int[] chanmap)
        {
            // The chanmap and flags are ignored, and the split is not tied to its source, whereas
            // BASSmix feeds it the source's data.
            return Bass.get(channel) == null ? 0 : Bass.add(new Bass.Channel { ctype = BASSChannelType.BASS_CTYPE_STREAM_SPLIT });
        }

        public static bool BASS_Mixer_StreamAddChannel(int handle, int channel, BASSFlag flags)
        {
            Bass.Channel mixer = Bass.get(handle);
            Bass.Channel source = Bass.get(channel);
            // Flags are not checked, and the source need not be a decoding channel, which BASSmix
            // requires.
            if (mixer == null || mixer.ctype != BASSChannelType.BASS_CTYPE_STREAM_MIXER || source == null)
                return false;

            source.mixer = handle;
            return true;
        }

        public static bool BASS_Mixer_ChannelRemove(int handle)
        {
            Bass.Channel source = Bass.get(handle);
            if (source == null || source.mixer == 0)
                return false;

            source.mixer = 0;
            return true;
        }
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    public class TAG_INFO
    {
        public string filename = String.Empty;
        public string title = String.Empty;
        public string artist = String.Empty;
        public string album = String.Empty;
        public string year = String.Empty;
        public string comment = String.Empty;
        public string genre = String.Empty;
        public double duration = 0;

        public TAG_INFO()
        {
        }

        public TAG_INFO(string FileName)
        {
            filename = FileName;
        }

        // Reads "StreamTitle='artist - title';" from a stream's META tag.
        public bool UpdateFromMETA(IntPtr data, bool utf8, bool multiple)
        {
            Match match = Regex.Match(data == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data), "StreamTitle='(.*?)';");
            if (!match.Success)
                return false;

            string[] parts = match.Groups[1].Value.Split(new[] { " - " }, 2, StringSplitOptions.None);
            artist = parts.Length > 1 ? parts[0] : String.Empty;
            title = parts.Last();
            return true;
        }

        public override string ToString()
        {
            string text = String.Join(" - ", new[] { artist, title }.Where(a => !String.IsNullOrEmpty(a)));
            return text.Length > 0 ? text : filename;
        }
    }

    public sealed class BassTags
    {
        // An ID3v1 tag where the file ends with one, else the title from the file's name.
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            if (!File.Exists(file))
                return null;

            // duration stays 0 here, whereas Bass.Net fills it in from the file, so
            // Track.DurationMs comes out as 0.
            TAG_INFO tags = new TAG_INFO(file) { title = Path.GetFileNameWithoutExtension(file) };
            byte[] tag = new byte[128];
            using (FileStream stream = File.OpenRead(file))
            {
                if (stream.Length < tag.Length)
                    return tags;
                stream.Seek(-tag.Length, SeekOrigin.End);
                stream.Read(tag, 0, tag.Length);
            }
            if (Encoding.ASCII.GetString(tag, 0, 3) != "TAG")
                return tags;

            Func<int, int, string> field = (start, length) => Encoding.GetEncoding("iso-8859-1").GetString(tag, start, length).TrimEnd('\0', ' ');
            tags.title = field(3, 30);
            tags.artist = field(33, 30);
            tags.album = field(63, 30);
            tags.year = field(93, 4);
            tags.comment = field(97, 30);
            return tags;
        }

        // Title, genre and comment from the stream's icy-name, icy-genre and icy-url.
        public static bool BASS_TAG_GetFromURL(int stream, TAG_INFO tags)
        {
            bool found = false;
            foreach (string tag in Bass.BASS_ChannelGetTagsICY(stream) ?? new string[0])
            {
                string[] pair = tag.Split(new[] { ':' }, 2);
                string value = pair.Length > 1 ? pair[1].Trim() : String.Empty;
                switch (pair[0].ToLower())
                {
                    case "icy-name":
                        tags.title = value;
                        found = true;
                        break;
                    case "icy-genre":
                        tags.genre = value;
                        found = true;
                        break;
                    case "icy-url":
                        tags.comment = value;
                        found = true;
                        break;
                }
            }
            return found;
        }
    }
}

namespace Un4seen.Bass.AddOn.Wma
{
    public sealed class BassWma
    {
        // No WMA decoder here.
        public static int BASS_WMA_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return Bass.error(BASSError.BASS_ERROR_NOTAVAIL);
        }
    }
}
