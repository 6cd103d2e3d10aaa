/*
 * Abstract base model for an audio player whose output is routed to a set of zones. It holds the
 * identity, volume and mute settings, and it is serialized through both DataContract and
 * XmlSerializer, with FilePlayer registered as a known subtype. Subclasses implement transport
 * control, zone handling and state reporting. Volume and mute changes are written to the BASS
 * channel of every player zone, and listeners hear about changes through the StateChanged,
 * TrackChanged and PlaylistChanged events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Un4seen.Bass;
using Trace = System.Diagnostics.Trace;

namespace MzapService.Models
{
    public enum PlayerMode
    {
        None = 0,
        RepeatOne = 1,
        RepeatAll = 2,
        Shuffle = 3,
        StopAfterThisTrack = 4
    }

    public enum PlayerSource
    {
        Files = 0,
        Stream = 1,
        Input = 2
    }

    [Serializable]
    [DataContract]
    [KnownType(typeof(FilePlayer))]
    [XmlInclude(typeof(FilePlayer))]
    public abstract class Player
    {
        /// <summary>
        /// The backing field starts as stopped and should be changed through the state property so
        /// that StateChanged fires.
        /// </summary>
        private BASSActive _state = BASSActive.BASS_ACTIVE_STOPPED;

        public event EventHandler TrackChanged;
        public event EventHandler StateChanged;
        public event EventHandler PlaylistChanged;

        public Player()
        {
            this.PlayerZones = new List<PlayerZone>();
            this.Volume = 1;
        }

        public Player(string name, List<Zone> zones, string id = "") : this()
        {
            // A null or empty id produces a fresh GUID, and a non-empty id is kept as given.
            this.Id = String.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            this.Name = name;
            foreach (Zone zone in zones)
            {
                // Zones go through the subclass's AddZone, which runs after this() has created the
                // PlayerZones list.
                AddZone(zone);
            }
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public PlayerSource Source { get; set; }

        [DataMember]
        public float Volume { get; set; }           // 0..1

        [DataMember]
        public bool Muted { get; set; }

        [DataMember]
        public List<PlayerZone> PlayerZones { get; set; }

        [DataMember]
        [XmlIgnore]
        public Track CurrentTrack { get; set; }

        [XmlIgnore]
        public Track PrevTrack { get; set; }

        [DataMember]
        [XmlIgnore]
        public BASSActive State
        {
            get { return getState(); }
            // The setter discards any value, so the reported state always comes from getState.
            private set { }
        }

        // Playing, paused or stopped: a change raises StateChanged.
        protected BASSActive state
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;
                _state = value;
                this.OnStateChanged(EventArgs.Empty);
            }
        }

        protected abstract BASSActive getState();
        public abstract Boolean AddZone(Zone zone);
        public abstract Boolean RemoveZone(Zone zone);
        public abstract void Play();
        public abstract void Stop();
        public abstract void Pause();
        public abstract void Next();
        public abstract void Prev();

        public void Mute(bool mute)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} Player::Mute() {mute}", PlayerLog.Debug);
            // This is computed before the assignment, so StateChanged fires only on a real toggle,
            // while the channel attributes are rewritten on every call.
            bool changed = this.Muted != mute;
            this.Muted = mute;
            foreach (PlayerZone playerZone in this.PlayerZones)
            {
                // A muted player writes 0 and an unmuted one writes Volume, leaving the stored
                // Volume untouched.
                Bass.BASS_ChannelSetAttribute(playerZone.Channel, BASSAttribute.BASS_ATTRIB_VOL, Muted ? 0 : Volume);
            }

            if (changed)
                this.OnStateChanged(EventArgs.Empty);
        }

        public void SetVolume(float volume)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} Player::SetVolume() {volume}", PlayerLog.Debug);
            this.Volume = volume;
            // This reapplies the new volume to every channel without changing the mute flag.
            // Because the mute state is unchanged, Mute raises no event, so the line below raises
            // exactly one.
            Mute(Muted);
            this.OnStateChanged(EventArgs.Empty);
        }

        // -60..0 dB
        public void SetVolumeDb(float volumeDb)
        {
            // Converts dB to linear gain as 10^(dB/20), so -20 dB gives 0.1, -60 dB gives 0.001
            // and 0 dB gives 1.
            SetVolume((float)Math.Pow(10, volumeDb / 20));
        }

        protected virtual void OnTrackChanged(EventArgs e)
        {
            // With no subscribers the event is null and nothing is raised.
            TrackChanged?.Invoke(this, e);
        }

        protected virtual void OnStateChanged(EventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        protected virtual void OnPlaylistChanged(EventArgs e)
        {
            PlaylistChanged?.Invoke(this, e);
        }
    }
}
