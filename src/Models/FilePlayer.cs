/*
 * Plays a playlist of local audio files and internet stream URLs through BASS by decoding one
 * source stream and feeding it to the mixer of every attached zone. For each track, playTrack asks
 * createStream to open either a file or a URL decode stream, then gives every PlayerZone its own
 * split of that stream inside the zone's mixer; Pause and Stop act on those splits. Next, Prev and
 * the end-of-track callback EndSync choose the new position through getNextTrackIndex or
 * getPrevTrackIndex, where -1 means stop. The reconnect timer watches URL streams and calls Play
 * or Next. The inherited state field, the stream handle, preStream1 and the sync handles are
 * shared by caller threads, BASS callbacks and the timer thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Timers;
using System.Xml.Serialization;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.AddOn.Wma;
using Trace = System.Diagnostics.Trace;

namespace MzapService.Models
{
    /// <summary>
    /// Player whose source is a playlist of paths and URLs; Mode and CurrentTrackId are data
    /// contract members, while the handles, counters and the Playlist itself are not.
    /// </summary>
    [Serializable]
    [DataContract]
    public class FilePlayer : Player
    {
        /// <summary>
        /// BASS handle of the current decode stream; 0 means no stream is open, and the zone splits
        /// are created from this handle.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int stream = 0;
        /// <summary>
        /// Reconnect check period in milliseconds, read from Settings when the object is built; the
        /// constructor copies it into the timer interval once, so later changes to this field do
        /// not retune the timer.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int ReconnectTime = Settings.getInstance().InternetStreamReconnectTime;         // Internet stream reconnect timeout.
        /// <summary>
        /// Number of consecutive failed reconnect checks after which OnReconnectTimer gives up on
        /// the URL and moves to the next track.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int ReconnectMaxErrors = Settings.getInstance().InternetStreamReconnectMaxErrors;   // Internet stream reconnect max errors.
        /// <summary>
        /// Limit on how many unopenable tracks playTrack skips in a row before it stops retrying.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int FileMaxErrors = Settings.getInstance().FileMaxErrors;                  // File open max errors.
        /// <summary>
        /// Channel info of the last opened stream, refreshed on every file or URL open.
        /// </summary>
        private BASS_CHANNELINFO chanInfo;
        /// <summary>
        /// Consecutive reconnect failures; reset to 0 by a successful playTrack and when the limit
        /// sends the player to Next.
        /// </summary>
        private int reconnectErrors = 0;
        /// <summary>
        /// Consecutive open failures in playTrack; while it is above 0, the prefetched-stream
        /// release at the top of playTrack is skipped.
        /// </summary>
        private int fileErrors = 0;
        /// <summary>
        /// Kept in a field so the delegate passed to BASS_ChannelSetSync stays referenced for as
        /// long as BASS may call it.
        /// </summary>
        private SYNCPROC _mySync;          // Track end sync.
        /// <summary>
        /// Handle of the end sync on the current stream, used by Next and Prev to remove that sync
        /// before switching.
        /// </summary>
        private int trackSync = 0;
        /// <summary>
        /// Previous stream handle, freed on the next track change rather than at the moment the
        /// track ends.
        /// </summary>
        private int preStream1 = 0;
        /// <summary>
        /// Polls the health of URL streams; createStream enables it only for URLs, and Stop
        /// disables it.
        /// </summary>
        private System.Timers.Timer reconnectTimer = new System.Timers.Timer();
        /// <summary>
        /// Newline-joined tag text of the current internet stream, rebuilt by getStreamMetaTags.
        /// </summary>
        private string internetStreamInfo;
        /// <summary>
        /// Buffering status text of a URL open in progress; it is cleared once the open completes.
        /// </summary>
        private string internetStreamState;
        /// <summary>
        /// "artist - title" string built when BASS_TAG_GetFromURL succeeds.
        /// </summary>
        private string internetStreamTitle;
        /// <summary>
        /// Tag record of the current URL stream, created in createStreamFromURL and merged with new
        /// metadata in MetaSync.
        /// </summary>
        private TAG_INFO tagInfo;
        /// <summary>
        /// Single delegate shared by the META and WMA_CHANGE syncs of every URL stream; it is
        /// created once and kept referenced for the same reason as _mySync.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        SYNCPROC mySync;                     // Stream meta tags sync handle.

        /// <summary>
        /// Parameterless constructor used for deserialization; it does not set Playlist, Mode or
        /// the reconnect timer handler and interval.
        /// </summary>
        public FilePlayer() : base()
        {

        }

        /// <summary>
        /// Starts in RepeatAll with an empty playlist at index 0 and wires the reconnect timer,
        /// which stays disabled until a URL track is opened.
        /// </summary>
        public FilePlayer(string name, List<Zone> zones, string id = "") :
            base(name, zones, id)
        {
            this.Source = PlayerSource.Files;
            this.Mode = PlayerMode.RepeatAll;
            this.Playlist = new List<string>();
            this.CurrentTrackId = 0;

            // The handler fires on a thread-pool thread, so OnReconnectTimer runs alongside BASS
            // callbacks and caller threads.
            reconnectTimer.Elapsed += new ElapsedEventHandler(OnReconnectTimer);
            reconnectTimer.Interval = ReconnectTime;
            // AutoReset keeps the check repeating every ReconnectTime milliseconds while it is
            // enabled.
            reconnectTimer.AutoReset = true;
            reconnectTimer.Enabled = false;
        }

        /// <summary>
        /// Periodic health check for URL streams. A check fails when the stored state says playing
        /// but BASS reports something else, or when the download buffer is empty. With
        /// ReconnectMaxErrors of 3, the first two failures reopen the same URL through Play, and
        /// the third resets the counter and moves on with Next.
        /// </summary>
        private void OnReconnectTimer(Object source, ElapsedEventArgs e)
        {
            // Bytes already downloaded but not yet decoded; a value below 1 counts as a stall.
            long buffered = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_BUFFER);  // Data in the buffer.
            long fileLen = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_END);   // Stream length.
            string displayText = $" (bufpos: {fileLen}bytes;  filelen: {buffered}bytes)";

            if ((state != this.getState() && state == BASSActive.BASS_ACTIVE_PLAYING) || (buffered < 1))
            {
                reconnectErrors++;
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::OnReconnectTimer() end of stream. error:{reconnectErrors}{displayText}", PlayerLog.Warning);

                // The stored state is aligned with BASS before restarting, so Play's checks see
                // the real state.
                if (state != this.getState())
                    state = this.getState();

                if (reconnectErrors < ReconnectMaxErrors)
                {
                    // Play stops the current stream and reopens CurrentTrackId, which for a URL is
                    // a fresh connection.
                    Play();
                }
                else
                {
                    reconnectErrors = 0;
                    Next();
                }
            }
        }

        /// <summary>
        /// Playback order used by getNextTrackIndex and getPrevTrackIndex; it is read on each track
        /// change, so a new value applies from the next change.
        /// </summary>
        [DataMember]
        public PlayerMode Mode { get; set; }

        /// <summary>
        /// Attaches a zone once per Zone.Id and returns false for a duplicate. If a stream is
        /// already playing, the zone gets its own split at once; otherwise its channel is created
        /// by the next playTrack.
        /// </summary>
        public override Boolean AddZone(Zone zone)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::AddZone() {zone.Name}", PlayerLog.Debug);
            if (this.PlayerZones.FirstOrDefault(a => a.Zone.Id == zone.Id) != null)
            {
                return false;
            }

            PlayerZone playerZone = new PlayerZone(zone);
            this.PlayerZones.Add(playerZone);
            if (state == BASSActive.BASS_ACTIVE_PLAYING && this.stream != 0)
            {
                createPlayerZoneChannel(playerZone);
            }

            return true;
        }

        /// <summary>
        /// Creates a float decode split of the shared stream for one zone, so each zone mixer pulls
        /// its own copy of the same audio, and adds the split to that zone's mixer.
        /// </summary>
        private void createPlayerZoneChannel(PlayerZone playerZone)
        {
            playerZone.Channel = BassMix.BASS_Split_StreamCreate(this.stream, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT, null);
            addPlayerZoneToMixer(playerZone);
        }

        private void addPlayerZoneToMixer(PlayerZone playerZone)
        {
            // The split is added with a mixing matrix, and Mute is then called with the current
            // Muted value so the newly added channel follows the player's mute setting.
            BassMix.BASS_Mixer_StreamAddChannel(playerZone.Zone.Mixer, playerZone.Channel, BASSFlag.BASS_MIXER_MATRIX);
            Mute(Muted);
        }

        /// <summary>
        /// Picks the index to play on Prev, where -1 means stop. Example in RepeatAll with 3
        /// entries: index 0 becomes -1 and wraps to 2. In None, index 0 gives -1, so Prev from the
        /// first track stops. With an empty or null playlist, the current index is returned
        /// unchanged.
        /// </summary>
        private int getPrevTrackIndex()
        {
            int index = CurrentTrackId;
            if (Playlist == null || this.Playlist.Count == 0)
                return index;

            switch (Mode)
            {
                case PlayerMode.None:
                    index--;
                    if (index < 0)
                        index = -1;
                    break;
                case PlayerMode.RepeatAll:
                    index--;
                    if (index < 0)
                        index = Playlist.Count - 1;
                    break;
                // Shuffle draws a random index that differs from the current one. With a single
                // entry, the loop is skipped and the same index is returned, so that track is
                // replayed.
                case PlayerMode.Shuffle:
                    Random rand = new Random();
                    int newIndex = 0;
                    if (Playlist.Count > 1)
                    {
                        do
                        {
                            newIndex = rand.Next(Playlist.Count);
                        }
                        while (newIndex == index);

                        index = newIndex;
                    }
                    break;
                case PlayerMode.StopAfterThisTrack:
                    index = -1;
                    break;
            }

            return index;
        }

        /// <summary>
        /// Mirror of getPrevTrackIndex going forward. Example in RepeatAll with 3 entries: index 2
        /// becomes 3 and wraps to 0. In None, index 2 becomes -1 and playback stops after the last
        /// track. StopAfterThisTrack returns -1 from any position.
        /// </summary>
        private int getNextTrackIndex()
        {
            int index = CurrentTrackId;
            if (this.Playlist == null || this.Playlist.Count == 0)
                return index;

            switch (Mode)
            {
                case PlayerMode.None:
                    index++;
                    if (index >= Playlist.Count)
                        index = -1;
                    break;
                case PlayerMode.RepeatAll:
                    index++;
                    if (index >= Playlist.Count)
                        index = 0;
                    break;
                case PlayerMode.Shuffle:
                    Random rand = new Random();
                    int newIndex = 0;
                    if (Playlist.Count > 1)
                    {
                        do
                        {
                            newIndex = rand.Next(Playlist.Count);
                        }
                        while (newIndex == index);

                        index = newIndex;
                    }
                    break;
                case PlayerMode.StopAfterThisTrack:
                    index = -1;
                    break;
            }

            return index;
        }

        // Track ended.
        private void EndSync(int handle, int channel, int data, IntPtr user)
        {
            // Registered as a MIXTIME end sync, so BASS calls it from its own thread as soon as
            // the decode stream runs out, and the next track is opened from there.
            playTrack(getNextTrackIndex());
        }

        // Change the current track and buffer next.
        private void playTrack(int nextTrack)
        {
            // Opens nextTrack and moves every zone onto it, or stops all zones when nextTrack is
            // -1. If the track cannot be opened, it counts an error and recurses with the
            // following index until fileErrors reaches FileMaxErrors. A success resets both error
            // counters.
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::playTrack() {nextTrack}", PlayerLog.Debug);

            // Release prefetched.
            if (fileErrors == 0)
            {
                // The stream freed here is the one stashed on the previous call, and the outgoing
                // stream is stashed in its place; a just-ended stream therefore stays alive until
                // the following track change. During failure retries this step is skipped, so the
                // stashed handle is not replaced.
                Bass.BASS_StreamFree(preStream1);
                preStream1 = stream;
            }

            if (nextTrack != -1)
            {
                // CurrentTrackId must be set before createStream, which reads the path from it.
                this.CurrentTrackId = nextTrack;

                // Create the stream 
                if (!createStream() && fileErrors < FileMaxErrors)
                {
                    state = BASSActive.BASS_ACTIVE_STOPPED;
                    fileErrors++;
                    playTrack(getNextTrackIndex());
                }

                if (stream != 0)
                {
                    state = BASSActive.BASS_ACTIVE_PLAYING;
                    reconnectErrors = 0;
                    fileErrors = 0;

                    // Each zone's old split is detached from its mixer, a new split of the new
                    // stream is added, and the zone mixer position is reset to 0 so the new track
                    // starts cleanly.
                    foreach (PlayerZone playerZone in this.PlayerZones)
                    {
                        // Remove channel from mix
                        BassMix.BASS_Mixer_ChannelRemove(playerZone.Channel);
                        createPlayerZoneChannel(playerZone);

                        Bass.BASS_ChannelSetPosition(playerZone.Zone.Mixer, 0L, BASSMode.BASS_POS_BYTES);
                    }
                }
            }
            else
            {
                state = BASSActive.BASS_ACTIVE_STOPPED;
                // Only the field is cleared here; the handle itself was stashed in preStream1
                // above and is freed on the next playTrack call.
                stream = 0;     // Released with preStream1.
                // The splits are detached from the mixers but not freed here.
                foreach (PlayerZone playerZone in this.PlayerZones)
                {
                    // Remove channel from mix
                    BassMix.BASS_Mixer_ChannelRemove(playerZone.Channel);
                }
            }
        }

        // Create stream for the current track.
        private bool createStream()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::createStream()", PlayerLog.Debug);
            bool res = false;
            if (this.CurrentTrackId < 0 || this.CurrentTrackId >= this.Playlist.Count)
                return res;

            string filepath = Playlist[CurrentTrackId];


            if (StringExtension.IsValidUrl(filepath))
            {
                res = createStreamFromURL(filepath);
                Source = PlayerSource.Stream;
                // Only URL sources are watched by OnReconnectTimer.
                reconnectTimer.Enabled = true;
            }
            else
            {
                res = createStreamFromFile();
                Source = PlayerSource.Files;
                reconnectTimer.Enabled = false;
            }

            if (!res)
            {
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::createStream() {"Cannot open file"}", PlayerLog.Warning);
                return false;
            }

            return true;
        }

        // Create stream from a local file.
        private bool createStreamFromFile()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::createStreamFromFile()", PlayerLog.Debug);
            string filepath = Playlist[CurrentTrackId];

            if (!File.Exists(filepath))
            {
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::createStreamFromFile() file does not exist {filepath}", PlayerLog.Warning);
                return false;
            }

            // A decode stream produces no sound by itself; it is heard only through the per-zone
            // splits that playTrack adds to the zone mixers.
            stream = Bass.BASS_StreamCreateFile(filepath, 0, 0, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_UNICODE);
            chanInfo = Bass.BASS_ChannelGetInfo(stream);
            _mySync = new SYNCPROC(EndSync);
            trackSync = Bass.BASS_ChannelSetSync(stream, BASSSync.BASS_SYNC_END | BASSSync.BASS_SYNC_MIXTIME, 0, _mySync, IntPtr.Zero);
            if (stream == 0)
            {
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::createStreamFromFile() Stream error: {Bass.BASS_ErrorGetCode()}", PlayerLog.Warning);
                return false;
            }

            // PrevTrack is updated only after a successful open, so failed retries leave it
            // unchanged.
            PrevTrack = CurrentTrack;
            // Get track info
            this.CurrentTrack = new Track(filepath);
            this.CurrentTrack.GetTag();
            this.OnTrackChanged(EventArgs.Empty);

            return true;
        }

        // Remove zone from player.
        public override Boolean RemoveZone(Zone zone)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::RemoveZone() {zone.Name}", PlayerLog.Debug);
            PlayerZone playerZone = this.PlayerZones.FirstOrDefault(a => a.Zone.Id == zone.Id);
            if (playerZone == null)
                return false;

            PlayerZones.Remove(playerZone);
            if (state == BASSActive.BASS_ACTIVE_PLAYING)
            {
                removeFromMixer(playerZone);
            }
            return true;
        }

        // Remove channel from mixer.
        static void removeFromMixer(PlayerZone playerZone)
        {
            BassMix.BASS_Mixer_ChannelRemove(playerZone.Channel);
            Bass.BASS_StreamFree(playerZone.Channel);
            playerZone.Channel = 0;
        }

        // Get player state.
        protected override BASSActive getState()
        {
            BASSActive result = Bass.BASS_ChannelIsActive(stream);
            if (state == result || state == BASSActive.BASS_ACTIVE_PAUSED)
                return state;

            result = Bass.BASS_ChannelIsActive(stream);
            return result;
        }

        /// <summary>
        /// Entries are local paths or URLs; the list is not a data contract member, so it is not
        /// carried by DataContract serialization.
        /// </summary>
        public List<string> Playlist { get; set; }

        /// <summary>
        /// Zero-based position in Playlist; LoadPlaylist sets it to -1 for an empty list, and
        /// playTrack updates it on each track change.
        /// </summary>
        [DataMember]
        public int CurrentTrackId { get; set; }

        /// <summary>
        /// Replaces the playlist with the entries read from filePath and rewinds to index 0. For an
        /// empty result, it sets CurrentTrackId to -1 and returns false without raising
        /// PlaylistChanged. It returns false early if Playlist is null.
        /// </summary>
        public bool LoadPlaylist(string filePath)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::LoadPlaylist() from file", PlayerLog.Debug);
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::LoadPlaylist() {filePath}", PlayerLog.Debug);
            if (this.Playlist == null)
                return false;

            this.Playlist.Clear();
            this.Playlist = StringExtension.loadFromFile(filePath).ToList();

            string text = $"Playlist loaded: {this.Playlist.Count} total";
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::LoadPlaylist() {text}", PlayerLog.Debug);
            if (Playlist.Count == 0)
            {
                this.CurrentTrackId = -1;
                return false;
            }

            this.CurrentTrackId = 0;
            this.OnPlaylistChanged(EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Empties the playlist and raises PlaylistChanged; CurrentTrackId and any playing stream
        /// are left as they are.
        /// </summary>
        public bool ClearPlaylist()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::ClearPlaylist()", PlayerLog.Debug);

            if (this.Playlist == null)
                return false;

            Playlist.Clear();
            this.OnPlaylistChanged(EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Inserts a URL or an existing file. Position -2 inserts after the current track: with
        /// CurrentTrackId 1 and 3 entries, it goes to index 2. Position -1 appends. Any other value
        /// inserts at that index when it lies in 0..Count; for example, 5 with 3 entries appends
        /// instead. Returns false for a null playlist or a path that is neither a URL nor an
        /// existing file.
        /// </summary>
        public bool AddFileToPlaylist(string filePath, int position = -1)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::{System.Reflection.MethodBase.GetCurrentMethod().Name}", PlayerLog.Debug);
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::AddFileToPlaylist() {filePath}", PlayerLog.Debug);

            if (this.Playlist == null)
                return false;

            if (!StringExtension.IsValidUrl(filePath)    && !File.Exists(filePath))
                return false;

            switch (position)
            {
                case -2:    //  Play Next
                    // With CurrentTrackId -1 the computed index is 0, so the entry is inserted at
                    // the front.
                    if (CurrentTrackId + 1 < 0 || CurrentTrackId + 1 > this.Playlist.Count)
                        this.Playlist.Add(filePath);
                    else
                        this.Playlist.Insert(CurrentTrackId + 1, filePath);
                    break;
                case -1:    // end of the list
                    this.Playlist.Add(filePath);
                    break;
                default:
                    if (position < 0 || position > Playlist.Count())
                        this.Playlist.Add(filePath);
                    else
                        this.Playlist.Insert(position, filePath);
                    break;
            }

            this.OnPlaylistChanged(EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Removes the entry at position and raises PlaylistChanged; an out-of-range position or an
        /// empty list returns false. CurrentTrackId is not shifted.
        /// </summary>
        public bool RemoveFileFromPlaylist(int position)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::{System.Reflection.MethodBase.GetCurrentMethod().Name}", PlayerLog.Debug);
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::RemoveFileFromPlaylist() {position}", PlayerLog.Debug);
            if (this.Playlist == null || this.Playlist.Count == 0 || position < 0 || position >= Playlist.Count)
                return false;

            this.Playlist.RemoveAt(position);
            this.OnPlaylistChanged(EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Does nothing without zones. From the paused state it resumes through Pause. From any
        /// other state it validates CurrentTrackId, frees everything with Stop and reopens that
        /// track with playTrack, so calling Play while playing restarts the track.
        /// </summary>
        public override void Play()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::Play()", PlayerLog.Debug);

            if (PlayerZones.Count == 0)
                return;

            // This local hides the state field; the switch uses the value from getState.
            BASSActive state = getState();
            switch (state)
            {
                case BASSActive.BASS_ACTIVE_PAUSED:
                    Pause();
                    return;
                case BASSActive.BASS_ACTIVE_STOPPED:
                case BASSActive.BASS_ACTIVE_PLAYING:
                case BASSActive.BASS_ACTIVE_STALLED:
                    if (CurrentTrackId < 0 || CurrentTrackId >= this.Playlist.Count)
                        return;

                    Stop();
                    playTrack(CurrentTrackId);
                    break;
            }
        }

        /// <summary>
        /// Frees every zone split and the current stream and disables the reconnect timer. The
        /// handle in preStream1 is left for the next playTrack to free.
        /// </summary>
        public override void Stop()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::Stop()", PlayerLog.Debug);
            this.state = BASSActive.BASS_ACTIVE_STOPPED;

            foreach (PlayerZone playerZone in this.PlayerZones)
            {
                removeFromMixer(playerZone);
            }
            Bass.BASS_StreamFree(stream);
            stream = 0;

            reconnectTimer.Enabled = false;
        }

        /// <summary>
        /// Toggles pause. While playing, it detaches the splits from their mixers without freeing
        /// them, so the stream keeps its decode position. While paused, it re-adds the same splits.
        /// Other states are ignored.
        /// </summary>
        public override void Pause()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::Pause()", PlayerLog.Debug);
            if (PlayerZones.Count == 0)
                return;

            BASSActive state = getState();

            switch (state)
            {
                case BASSActive.BASS_ACTIVE_PLAYING:
                    this.state = BASSActive.BASS_ACTIVE_PAUSED;
                    foreach (PlayerZone playerZone in this.PlayerZones)
                    {
                        BassMix.BASS_Mixer_ChannelRemove(playerZone.Channel);
                    }
                    break;
                case BASSActive.BASS_ACTIVE_PAUSED:
                    // The state goes back to playing only if a stream is still open, but the
                    // splits are re-added in either case.
                    if (stream != 0)
                        this.state = BASSActive.BASS_ACTIVE_PLAYING;

                    foreach (PlayerZone playerZone in this.PlayerZones)
                    {
                        addPlayerZoneToMixer(playerZone);
                    }
                    break;
            }
        }

        // Next track is played.
        public override void Next()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::Next()", PlayerLog.Debug);

            // The end sync is removed first, so the outgoing stream, which playTrack keeps alive
            // in preStream1, cannot fire EndSync again.
            bool res = Bass.BASS_ChannelRemoveSync(stream, trackSync);
            Trace.WriteLine($"{DateTime.Now} BASS_ChannelRemoveSync() result: {res}", PlayerLog.Info);
            playTrack(getNextTrackIndex());
        }

        // Prev track is played.
        public override void Prev()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::Prev()", PlayerLog.Debug);

            // Same sync removal as in Next, before stepping backward.
            bool res = Bass.BASS_ChannelRemoveSync(stream, trackSync);
            Trace.WriteLine($"{DateTime.Now} BASS_ChannelRemoveSync() result: {res}", PlayerLog.Info);
            playTrack(getPrevTrackIndex());
        }

        /// <summary>
        /// Returns the playlist entry at trackId, or an empty string when the list is null or empty
        /// or the index is out of range.
        /// </summary>
        private string getTrackFilepath(int trackId)
        {
            if (this.Playlist == null ||
                this.Playlist.Count < 1 ||
                trackId >= this.Playlist.Count ||
                trackId < 0)
                return String.Empty;

            return Playlist[trackId];
        }

        /// <summary>
        /// Stores the new mode and raises StateChanged; the current track keeps playing, and the
        /// mode is used at the next track change.
        /// </summary>
        public void SetPalyerMode(PlayerMode mode)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::{System.Reflection.MethodBase.GetCurrentMethod().Name}", PlayerLog.Debug);
            this.Mode = mode;
            this.OnStateChanged(EventArgs.Empty);
        }

        // Создание потока вещания с внешнего URL
        private bool createStreamFromURL(string url)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::{System.Reflection.MethodBase.GetCurrentMethod().Name}", "FilePlayer::createStreamFromURL()");
            string resultMessage = "FAIL";
            BASSError lastError = Bass.BASS_ErrorGetCode();
            Boolean WMAStream = false; // Is this stream Media9 (Windows Media Player)?
            if (String.IsNullOrEmpty(url))
                return false;

            // This text is overwritten when getStreamMetaTags resets internetStreamInfo further
            // down.
            internetStreamInfo += "URL: " + url + Environment.NewLine;

            // Create the stream
            stream = Bass.BASS_StreamCreateURL(url, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_STATUS, null, IntPtr.Zero);
            chanInfo = Bass.BASS_ChannelGetInfo(stream);

            if (stream == 0)
            {
                lastError = Bass.BASS_ErrorGetCode();
                resultMessage = "FAIL";
                Trace.WriteLine($"{DateTime.Now} { Name} FilePlayer::createStreamFromURL() {resultMessage} {lastError} {url}", "FilePlayer::createStreamFromURL()");
                internetStreamState = resultMessage;

                // BASS_ERROR_NOCHAN - trying Media9
                stream = BassWma.BASS_WMA_StreamCreateFile(url, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
                // A stream opened by the WMA add-on is flagged so that the WMA buffering loop is
                // used.
                if (stream != 0)
                {
                    WMAStream = true;
                }
                else
                {
                    lastError = Bass.BASS_ErrorGetCode();
                    resultMessage = "FAIL";
                    Trace.WriteLine($"{DateTime.Now} { Name} FilePlayer::createStreamFromURL() {resultMessage} {lastError} {url}", "FilePlayer::createStreamFromURL()");
                    internetStreamState = resultMessage;
                    return false;
                }
            }

            tagInfo = new TAG_INFO();
            tagInfo.filename = url;

            // A stream opened by BASS_StreamCreateURL can also be WMA, and it is detected here by
            // its channel type.
            if (Bass.BASS_ChannelGetInfo(stream).ctype == BASSChannelType.BASS_CTYPE_STREAM_WMA)
            {
                WMAStream = true;
            }

            internetStreamState = "Client buffering ... ";
            Trace.WriteLine($"{DateTime.Now} { Name} FilePlayer::createStreamFromURL() {internetStreamState} {url}", "FilePlayer::createStreamFromURL()");

            if (!WMAStream)
            {
                // Busy-waits without sleeping until the download lead exceeds 32 percent of the
                // file length. Example: download 600, current 200, length 1000 gives 40 percent
                // and the loop ends. A length of -1 ends the wait at once.
                while (true)
                {
                    long filelen = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_END);  // file length

                    if (filelen == -1)
                        break;

                    float progress = (Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD) -
                                    Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_CURRENT)) * 100f / filelen;   // percentage of buffer filled
                    if (progress > 32.0)
                        break;

                    internetStreamState = string.Format("Client buffering {0}%", progress);      // show percentage
                }
                Trace.WriteLine($"{DateTime.Now} { Name} FilePlayer::createStreamFromURL() {internetStreamState} {url}", "FilePlayer::createStreamFromURL()");
            }
            else
            {
                // The WMA buffer position is already a percentage; the loop ends above 75 or when
                // BASS returns -1.
                while (true)
                { 
                    // WMA (Windows Media9)
                    long filled = Bass.BASS_StreamGetFilePosition(stream, BASSStreamFilePosition.BASS_FILEPOS_WMA_BUFFER); // amount buffered
                    if ((filled == -1) || (filled > 75))
                        break;      // buffer filled enough, exit loop

                    internetStreamState = string.Format("Client buffering {0}%", filled);      // show percentage
                }
                Trace.WriteLine($"{DateTime.Now} { Name} FilePlayer::createStreamFromURL() {internetStreamState} {url}", "FilePlayer::createStreamFromURL()");
            }

            // The first tag read happens here, so CurrentTrack and TrackChanged reflect the stream
            // before any metadata sync fires.
            getStreamMetaTags();    // update title in the UI

            // Обработчик события, вызываемый при изменении тэгов
            if (mySync == null)
                mySync = new SYNCPROC(MetaSync);
            // Meta tags changed
            Bass.BASS_ChannelSetSync(stream, BASSSync.BASS_SYNC_META, 0, mySync, IntPtr.Zero);
            // WMA stream changed
            Bass.BASS_ChannelSetSync(stream, BASSSync.BASS_SYNC_WMA_CHANGE, 0, mySync, IntPtr.Zero);

            // The buffering status is cleared once the open has finished.
            internetStreamState = string.Empty;
            if (stream == 0)
            {
                Trace.WriteLine($"{DateTime.Now} {Name} FilePlayer::createStreamFromURL() Stream error: {Bass.BASS_ErrorGetCode()}", PlayerLog.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds internetStreamInfo and CurrentTrack from the current stream's tags and raises
        /// TrackChanged. ICY tags are used if present, otherwise HTTP tags; META tags, or OGG tags
        /// when there are none, replace that text when present. A successful BASS_TAG_GetFromURL
        /// appends the parsed fields.
        /// </summary>
        private void getStreamMetaTags()
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::getStreamMetaTags() {"FilePlayer::createStreamFromURL()"}", PlayerLog.Debug);
            internetStreamInfo = string.Empty;
            String[] tags = Bass.BASS_ChannelGetTagsICY(stream);
            if (tags == null)
                tags = Bass.BASS_ChannelGetTagsHTTP(stream); // no ICY tags, try HTTP

            if (tags != null)
            {
                internetStreamInfo = string.Join(Environment.NewLine, tags.Where(a => !String.IsNullOrEmpty(a)));
            }

            tags = Bass.BASS_ChannelGetTagsMETA(stream);
            if (tags != null)
            {
                internetStreamInfo = string.Join(Environment.NewLine, tags.Where(a => !String.IsNullOrEmpty(a)));
            }
            else
            {
                tags = Bass.BASS_ChannelGetTagsOGG(stream);
                if (tags != null)
                {
                    // Display all received tags
                    internetStreamInfo = string.Join(Environment.NewLine, tags.Where(a => !String.IsNullOrEmpty(a)));
                }
            }

            if (BassTags.BASS_TAG_GetFromURL(stream, tagInfo))
            {
                internetStreamInfo += $"artist={tagInfo.artist}{Environment.NewLine}";
                internetStreamInfo += $"title={tagInfo.title}{Environment.NewLine}";
                internetStreamInfo += $"album={tagInfo.album}{Environment.NewLine}";
                internetStreamInfo += $"comment={tagInfo.comment}{Environment.NewLine}";
                internetStreamInfo += $"genre={tagInfo.genre}{Environment.NewLine}";
                internetStreamInfo += $"year={tagInfo.year}{Environment.NewLine}";
                internetStreamTitle = $"{tagInfo.artist} - {tagInfo.title}";
                // The new Track carries the playlist URL as its path, with fields filled from
                // tagInfo.
                this.PrevTrack = CurrentTrack;
                this.CurrentTrack = new Track(getTrackFilepath(CurrentTrackId))
                {
                    Album = tagInfo.album,
                    Artist = tagInfo.artist,
                    Title = tagInfo.title,
                    DurationMs = tagInfo.duration,
                    Filename = tagInfo.filename,
                    Tags = tagInfo,
                    hasTag = true,
                };
            }
            else
            {
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::getStreamMetaTags() BASS_TAG_GetFromURL failed!", PlayerLog.Debug);
                // When parsing fails, the track is still rebuilt from whatever tagInfo holds, with
                // the title taken from tagInfo.ToString().
                this.PrevTrack = CurrentTrack;
                this.CurrentTrack = new Track(getTrackFilepath(CurrentTrackId))
                {
                    Album = tagInfo.album,
                    Artist = tagInfo.artist,
                    Title = tagInfo.ToString(),
                    DurationMs = tagInfo.duration,
                    Filename = tagInfo.filename,
                    Tags = tagInfo,
                    hasTag = true,
                };
            }

            this.OnTrackChanged(EventArgs.Empty);
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::getStreamMetaTags() {internetStreamTitle}", PlayerLog.Debug);
        }

        /// <summary>
        /// BASS calls this on a META or WMA_CHANGE sync for the URL stream. UpdateFromMETA merges
        /// the new META tags into tagInfo, and only when it reports a change are the tags reread
        /// and TrackChanged raised.
        /// </summary>
        void MetaSync(int handle, int channel, int data, IntPtr user)
        {
            Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::MetaSync() {"FilePlayer::createStreamFromURL()"}", PlayerLog.Debug);
            if (tagInfo.UpdateFromMETA(Bass.BASS_ChannelGetTags(channel, BASSTag.BASS_TAG_META), false, true))
            {
                getStreamMetaTags();
                Trace.WriteLine($"{DateTime.Now} {this.Name} FilePlayer::MetaSync() {internetStreamTitle}", PlayerLog.Debug);
            }
        }
    }
}
