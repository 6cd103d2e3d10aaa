/*
 * Serves the program's HTTP API as one shared object that holds the zones found on the ASIO
 * devices, the players that clients create and a cached list of playlist files. Each operation
 * logs its call, finds its zone or player by id through the lookup helpers, and then returns it or
 * runs a command on it. An unknown id gives false or null. Zones exist only after InitAsioDevices
 * has run, so players can join zones only after that call. SaveWorkspace and LoadWorkspace write
 * and read the zones and players as XML in the workspaces folder, and loading replaces every
 * current player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Serialization;
using MzapService.APIServiceDuplex;
using MzapService.Models;
using Un4seen.BassAsio;
using Trace = System.Diagnostics.Trace;

namespace MzapService.API
{
    // The players, the zones' names and their settings, as SaveWorkspace writes them.
    public class Workspace
    {
        /// <summary>
        /// Serialized whole, but on load only each zone's Name is taken back, matched by Id.
        /// </summary>
        public List<Zone> Zones { get; set; }
        /// <summary>
        /// LoadWorkspace restores only the FilePlayer entries of this list and skips any other
        /// kind.
        /// </summary>
        public List<Player> Players { get; set; }
    }

    /// <summary>
    /// Single mode makes every request reach this one object, which Program passes to its
    /// WebServiceHost, so all callers share the lists below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MzapAPIService : IMzapAPIService
    {
        /// <summary>
        /// Only InitAsioDevices fills this list and nothing removes from it; players and workspaces
        /// refer to its zones by Id.
        /// </summary>
        private readonly List<Zone> zones = new List<Zone>();
        /// <summary>
        /// Entries are added through addPlayer so their events reach Status; DeletePlayer and
        /// LoadWorkspace remove them.
        /// </summary>
        private readonly List<Player> players = new List<Player>();
        /// <summary>
        /// Null until GetAllPlaylists or UpdatePlaylists first fills it. After that GetAllPlaylists
        /// returns this cached list, so new files show only after UpdatePlaylists.
        /// </summary>
        private List<string> playlists;

        private Zone getZone(string zoneId)
        {
            // Returns the first zone with an exactly equal Id (ordinal, case-sensitive string ==),
            // or null.
            return zones.FirstOrDefault(a => a.Id == zoneId);
        }

        private Player getPlayer(string playerId)
        {
            return players.FirstOrDefault(a => a.Id == playerId);
        }

        private FilePlayer getFilePlayer(string playerId)
        {
            // Null both for an unknown id and for a player that is not a FilePlayer.
            return getPlayer(playerId) as FilePlayer;
        }

        // Run a command on the player; false where there is none.
        private bool command(string playerId, Action<Player> action)
        {
            Player player = getPlayer(playerId);
            if (player == null)
                return false;

            action(player);
            return true;
        }

        /// <summary>
        /// Overload for FilePlayer commands. It gives false for an unknown id, for a player that is
        /// not a FilePlayer, or when the action itself reports false. The &amp;&amp; keeps the
        /// action from running on null.
        /// </summary>
        private bool command(string playerId, Func<FilePlayer, bool> action)
        {
            FilePlayer player = getFilePlayer(playerId);
            return player != null && action(player);
        }

        /// <summary>
        /// Answers a CORS preflight: any origin may call with GET and a Content-Type header, and
        /// the body stays empty.
        /// </summary>
        public void GetOptions()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetOptions()", PlayerLog.Debug);
            var headers = WebOperationContext.Current.OutgoingResponse.Headers;
            headers.Add("Access-Control-Allow-Origin", "*");
            headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
            headers.Add("Access-Control-Allow-Headers", "Content-Type");
        }

        // Every device that BassAsio lists, with one zone for each stereo pair of its outputs.
        public int InitAsioDevices()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::InitAsioDevices()", PlayerLog.Debug);
            int count = 0;
            // Devices are numbered from 0, and the loop ends at the first index for which
            // GetDeviceInfo returns null.
            for (int device = 0; BassAsio.BASS_ASIO_GetDeviceInfo(device) != null; device++)
            {
                // A device that fails to init is skipped and not counted. The tests expect a
                // second call to return 0 and add no zone, so devices already opened end up here.
                if (!BassAsio.BASS_ASIO_Init(device, BASSASIOInit.BASS_ASIO_THREAD))
                    continue;

                count++;
                BASS_ASIO_INFO info = BassAsio.BASS_ASIO_GetInfo();
                // Makes one zone per whole pair of outputs. With 5 outputs, channel takes 0 and 2,
                // which gives zones named "<device name> 1-2" and "<device name> 3-4"; the odd
                // fifth output gets none.
                for (int channel = 0; channel + 1 < info.outputs; channel += 2)
                {
                    zones.Add(new Zone(device, channel, $"{info.name} {channel + 1}-{channel + 2}"));
                }
                // Start acts on the current device, so SetDevice selects this one first.
                BassAsio.BASS_ASIO_SetDevice(device);
                BassAsio.BASS_ASIO_Start(0, 0);
            }
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::InitAsioDevices() {count} devices, {zones.Count} zones", PlayerLog.Info);
            return count;
        }

        /// <summary>
        /// Walks every device index as InitAsioDevices does and keeps the device info of each
        /// device whose BASS_ASIO_INFO passes the filter. When SetDevice fails, the filter is not
        /// called and the device is left out.
        /// </summary>
        private List<BASS_ASIO_DEVICEINFO> getAsioDevices(Func<BASS_ASIO_INFO, bool> filter)
        {
            List<BASS_ASIO_DEVICEINFO> devices = new List<BASS_ASIO_DEVICEINFO>();
            for (int device = 0; BassAsio.BASS_ASIO_GetDeviceInfo(device) != null; device++)
            {
                if (BassAsio.BASS_ASIO_SetDevice(device) && filter(BassAsio.BASS_ASIO_GetInfo()))
                    devices.Add(BassAsio.BASS_ASIO_GetDeviceInfo(device));
            }
            return devices;
        }

        public List<BASS_ASIO_DEVICEINFO> GetAllAsioOutputDevices()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetAllAsioOutputDevices()", PlayerLog.Debug);
            // Output devices are those with at least one output channel; the input filter below
            // works the same way.
            return getAsioDevices(a => a.outputs > 0);
        }

        public List<BASS_ASIO_DEVICEINFO> GetAllAsioInputDevices()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetAllAsioInputDevices()", PlayerLog.Debug);
            return getAsioDevices(a => a.inputs > 0);
        }

        /// <summary>
        /// Returns the service's own list, not a copy.
        /// </summary>
        public List<Zone> GetZones()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetZones()", PlayerLog.Debug);
            return zones;
        }

        public Zone GetZoneById(string zoneId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetZoneById() {zoneId}", PlayerLog.Debug);
            return getZone(zoneId);
        }

        public bool SetZoneMute(string zoneId, bool mute)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SetZoneMute() {zoneId} {mute}", PlayerLog.Debug);
            Zone zone = getZone(zoneId);
            // The null-conditional call leaves an unknown id untouched, and the result is true
            // only when the zone exists.
            zone?.Mute(mute);
            return zone != null;
        }

        public bool RenameZone(string zoneId, string newZoneName)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::RenameZone() {zoneId} {newZoneName}", PlayerLog.Debug);
            Zone zone = getZone(zoneId);
            if (zone == null)
                return false;

            zone.Name = newZoneName;
            return true;
        }

        public List<Player> GetPlayers()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetPlayers()", PlayerLog.Debug);
            // Returns the live list, as GetZones does.
            return players;
        }

        public Player GetPlayerById(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetPlayerById() {playerId}", PlayerLog.Debug);
            return getPlayer(playerId);
        }

        // Files and Stream: a FilePlayer plays files and URLs alike. No player class plays an input.
        public Player CreatePlayer(string playerName, int playerType)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::CreatePlayer() {playerName} {playerType}", PlayerLog.Debug);
            // Any other type number gives null, which a client receives as a nil element.
            if (playerType != (int)PlayerSource.Files && playerType != (int)PlayerSource.Stream)
                return null;

            // The player starts with no zones; clients add them with PlayerAddZone.
            FilePlayer player = new FilePlayer(playerName, new List<Zone>());
            addPlayer(player);
            return player;
        }

        // The status service tells its clients of the player's changes.
        private void addPlayer(Player player)
        {
            // Handlers are attached before the player joins the list, so its first change is
            // already reported.
            player.TrackChanged += Status.OnTrackChangedEvent;
            player.StateChanged += Status.OnPlayerStateChangedEvent;
            players.Add(player);
        }

        public bool RenamePlayer(string playerId, string newPlayerName)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::RenamePlayer() {playerId} {newPlayerName}", PlayerLog.Debug);
            return command(playerId, a => { a.Name = newPlayerName; });
        }

        public bool DeletePlayer(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::DeletePlayer() {playerId}", PlayerLog.Debug);
            // Stops the player before removing it, so a deleted player is not left running where
            // no id can reach it.
            return command(playerId, a => { a.Stop(); players.Remove(a); });
        }

        public bool PlayerAddZone(string playerId, string zoneId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerAddZone() {playerId} {zoneId}", PlayerLog.Debug);
            Zone zone = getZone(zoneId);
            Player player = getPlayer(playerId);
            // False for an unknown zone or player, or when AddZone refuses, as it does for a zone
            // the player already has.
            return zone != null && player != null && player.AddZone(zone);
        }

        public bool PlayerRemoveZone(string playerId, string zoneId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerRemoveZone() {playerId} {zoneId}", PlayerLog.Debug);
            Zone zone = getZone(zoneId);
            Player player = getPlayer(playerId);
            // Same checks as PlayerAddZone, with RemoveZone deciding the result for a known pair.
            return zone != null && player != null && player.RemoveZone(zone);
        }

        public bool PlayerPlay(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerPlay() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.Play());
        }

        public bool PlayerStop(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerStop() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.Stop());
        }

        public bool PlayerPause(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerPause() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.Pause());
        }

        public bool PlayerPlayNext(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerPlayNext() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.Next());
        }

        public bool PlayerPlayPrev(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerPlayPrev() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.Prev());
        }

        public bool PlayerPlayTrackByIndex(string playerId, int trackIndex)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerPlayTrackByIndex() {playerId} {trackIndex}", PlayerLog.Debug);
            return command(playerId, a =>
            {
                // The index must lie in 0..Count-1. With two tracks, 2 or -1 gives false and
                // leaves playback as it was.
                if (trackIndex < 0 || trackIndex >= a.Playlist.Count)
                    return false;

                // Stop comes before the index change, so the current track ends before Play starts
                // the chosen one.
                a.Stop();
                a.CurrentTrackId = trackIndex;
                a.Play();
                return true;
            });
        }

        public Track GetCurrentTrackInfo(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetCurrentTrackInfo() {playerId}", PlayerLog.Debug);
            // Null for an unknown id.
            return getPlayer(playerId)?.CurrentTrack;
        }

        public bool SetPlayerVolume(string playerId, float volume)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SetPlayerVolume() {playerId} {volume}", PlayerLog.Debug);
            return command(playerId, a => a.SetVolume(volume));
        }

        public bool SetPlayerVolumeDb(string playerId, float volumeDb)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SetPlayerVolumeDb() {playerId} {volumeDb}", PlayerLog.Debug);
            return command(playerId, a => a.SetVolumeDb(volumeDb));
        }

        public bool SetPlayerMute(string playerId, bool mute)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SetPlayerMute() {playerId} {mute}", PlayerLog.Debug);
            return command(playerId, a => a.Mute(mute));
        }

        public bool SetPlayerMode(string playerId, int mode)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SetPlayerMode() {playerId} {mode}", PlayerLog.Debug);
            // The typed parameter picks the FilePlayer overload. The int is cast to PlayerMode
            // without a range check. The tests read mode 1 back as RepeatOne and mode 4 as
            // StopAfterThisTrack.
            return command(playerId, (FilePlayer a) => { a.SetPalyerMode((PlayerMode)mode); return true; });
        }

        public bool PlayerClearPlaylist(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerClearPlaylist() {playerId}", PlayerLog.Debug);
            return command(playerId, a => a.ClearPlaylist());
        }

        public bool PlayerLoadPlaylistFromFile(string playerId, string playlistPath)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerLoadPlaylistFromFile() {playerId} {playlistPath}", PlayerLog.Debug);
            return command(playerId, a => a.LoadPlaylist(playlistPath));
        }

        public bool PlayerAddFileToPlaylist(string playerId, string filePath, int position)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerAddFileToPlaylist() {playerId} {filePath} {position}", PlayerLog.Debug);
            return command(playerId, a => a.AddFileToPlaylist(filePath, position));
        }

        public List<string> GetPlayerPlaylist(string playerId)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetPlayerPlaylist() {playerId}", PlayerLog.Debug);
            // Null for an unknown id or a player that is not a FilePlayer; otherwise the player's
            // own list.
            return getFilePlayer(playerId)?.Playlist;
        }

        public bool PlayerRemoveFileFromPlaylist(string playerId, int position)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::PlayerRemoveFileFromPlaylist() {playerId} {position}", PlayerLog.Debug);
            return command(playerId, a => a.RemoveFileFromPlaylist(position));
        }

        public List<string> GetAllPlaylists()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::GetAllPlaylists()", PlayerLog.Debug);
            // The ?? fills the cache on first use only.
            return playlists ?? UpdatePlaylists();
        }

        // The playlist files of the playlists folder.
        public List<string> UpdatePlaylists()
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::UpdatePlaylists()", PlayerLog.Debug);
            // Path.Combine returns PlaylistsFolder unchanged when it is a full path, so only a
            // relative folder resolves beside the program.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.getInstance().PlaylistsFolder);
            string[] extensions = { ".m3u", ".m3u8", ".pls" };
            // A missing folder gives an empty list, which is cached like any other. Extensions are
            // lowercased before the test, so ".M3U" counts too, and the files are ordered by full
            // path.
            playlists = Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(a => extensions.Contains(Path.GetExtension(a).ToLower())).OrderBy(a => a).ToList()
                : new List<string>();
            return playlists;
        }

        // A workspace file is kept in the workspaces folder, whatever folder its name gives.
        private string workspacePath(string fileName)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.getInstance().WorkspacesFolder);
            // CreateDirectory does nothing when the folder exists, so both save and load can call
            // this every time.
            Directory.CreateDirectory(folder);
            // GetFileName keeps only the last part of the name, so a full path and the bare file
            // name lead to the same file.
            return Path.Combine(folder, Path.GetFileName(fileName));
        }

        public bool SaveWorkspace(string fileName)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::SaveWorkspace() {fileName}", PlayerLog.Debug);
            try
            {
                // File.Create overwrites a workspace that already has this name.
                using (FileStream stream = File.Create(workspacePath(fileName)))
                {
                    // Serializes the live zone and player lists directly.
                    new XmlSerializer(typeof(Workspace)).Serialize(stream, new Workspace { Zones = zones, Players = players });
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure, from the folder to the serializer, is logged and reported as false.
                Trace.WriteLine($"{DateTime.Now} MzapAPIService::SaveWorkspace() {e.Message}", PlayerLog.Warning);
                return false;
            }
        }

        // The players of the file replace the players, on the zones of the same ids.
        public bool LoadWorkspace(string fileName)
        {
            Trace.WriteLine($"{DateTime.Now} MzapAPIService::LoadWorkspace() {fileName}", PlayerLog.Debug);
            Workspace workspace;
            try
            {
                // A read or parse failure returns false before any player is touched, so the
                // current players stay as they were.
                using (FileStream stream = File.OpenRead(workspacePath(fileName)))
                {
                    workspace = (Workspace)new XmlSerializer(typeof(Workspace)).Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"{DateTime.Now} MzapAPIService::LoadWorkspace() {e.Message}", PlayerLog.Warning);
                return false;
            }

            // Every current player is stopped and dropped, even when the file holds no players.
            foreach (Player player in players)
            {
                player.Stop();
            }
            players.Clear();

            // Only names come back. A saved zone whose Id has no live zone is ignored.
            foreach (Zone saved in workspace.Zones)
            {
                Zone zone = getZone(saved.Id);
                if (zone != null)
                    zone.Name = saved.Name;
            }

            foreach (FilePlayer saved in workspace.Players.OfType<FilePlayer>())
            {
                // Saved zones are swapped for the live Zone objects with the same Id, and ids with
                // no live zone are dropped, so the player only joins zones that exist now.
                List<Zone> playerZones = saved.PlayerZones.Select(a => getZone(a.Zone.Id)).Where(a => a != null).ToList();
                // Passing saved.Id keeps the player's id across save and load, so clients can keep
                // using it.
                FilePlayer player = new FilePlayer(saved.Name, playerZones, saved.Id)
                {
                    Volume = saved.Volume,
                    Muted = saved.Muted,
                    Mode = saved.Mode,
                    Playlist = saved.Playlist,
                    CurrentTrackId = saved.CurrentTrackId
                };
                // Goes through addPlayer so the restored player reports to Status as a new one
                // does. It stays stopped until a client plays it.
                addPlayer(player);
            }
            return true;
        }
    }
}
