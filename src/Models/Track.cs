/*
 * A serialisable record of one audio file's path and metadata. GetTag asks BassTags for the file's
 * tags and copies title, artist, album and duration into the record. When no tags come back,
 * hasTag is false and the other fields keep their values.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Un4seen.Bass.AddOn.Tags;

namespace MzapService.Models
{
    [Serializable]
    [DataContract]
    public class Track
    {
        public Track()
        {

        }

        public Track(string filename)
        {
            this.Filename = filename;
        }

        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Artist { get; set; }

        [DataMember]
        public string Album { get; set; }

        [DataMember]
        public double DurationMs { get; set; }

        /// <summary>
        /// Kept out of both XML and data-contract serialisation, so only the copied fields travel.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public TAG_INFO Tags { get; set; }

        [DataMember]
        public bool hasTag { get; set; }

        // Read the file's tags.
        public void GetTag()
        {
            this.Tags = BassTags.BASS_TAG_GetFromFile(this.Filename);
            this.hasTag = this.Tags != null;
            if (!hasTag)
                return;

            this.Title = Tags.title;
            this.Artist = Tags.artist;
            this.Album = Tags.album;
            // The tag duration is in seconds: for example, 215.5 s becomes 215500 ms.
            this.DurationMs = Tags.duration * 1000;
        }
    }
}
