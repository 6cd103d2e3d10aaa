using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Web;
using MzapService.Models;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.BassAsio;
using System.ComponentModel;

namespace MzapService.API
{
    /// <summary>
    /// REST contract for the service. Every operation that has only [WebGet] and no UriTemplate is
    /// reached with an HTTP GET on its own method name, with its arguments passed as query-string
    /// values. This applies even to calls that change state, such as play, rename, delete or load
    /// workspace. Renaming an operation or one of its parameters therefore changes the URL that
    /// clients call. The bool results report whether the command was applied. The Description texts
    /// are what clients are told about argument ranges, so keep them in step with the
    /// implementation. Volume is linear from 0 to 1. VolumeDb is from -60 to 0 and is turned into
    /// linear gain as 10^(dB/20), so -20 dB gives 0.1 and -60 dB gives 0.001. Mode is an int from
    /// the listed values. In an add-to-playlist position, -1 appends at the end and -2 inserts
    /// after the current track. The wildcard OPTIONS operation answers OPTIONS requests on any
    /// path.
    /// </summary>
    [ServiceContract]
    public interface IMzapAPIService
    {
        #region Common

        // Show available methods
        [OperationContract]
        [Description("OPTIONS helper method")]
        [WebInvoke(UriTemplate = "*", Method = "OPTIONS")]
        void GetOptions();
        #endregion

        #region Initialization
        // Init BASS ASIO
        [OperationContract]
        [WebGet]
        [Description("Init all ASIO devices")]
        int InitAsioDevices();
        #endregion

        #region Devices
        // Return available ASIO output devices
        [OperationContract]
        [WebGet]
        [Description("Get all ASIO output devices")]
        List<BASS_ASIO_DEVICEINFO> GetAllAsioOutputDevices();

        // Return available ASIO input devices
        [OperationContract]
        [WebGet]
        [Description("Get all ASIO input devices")]
        List<BASS_ASIO_DEVICEINFO> GetAllAsioInputDevices();
        #endregion

        #region Zones
        // Return available zones info
        [OperationContract]
        [WebGet]
        [Description("Get all zones")]
        List<Zone> GetZones();

        // Return a zone by its id
        [OperationContract]
        [WebGet]
        [Description("Get zone by id")]
        Zone GetZoneById(string zoneId);

        // Mute zone by id
        [OperationContract]
        [WebGet]
        [Description("Mute a zone")]
        bool SetZoneMute(string zoneId, bool mute);
        #endregion

        #region Players
        // Return available players info
        [OperationContract]
        [WebGet]
        [Description("Get all players")]
        List<Player> GetPlayers();


        // Return a player by its id
        [OperationContract]
        [WebGet]
        [Description("Get player by id")]
        Player GetPlayerById(string playerId);

        // Send PLAY player command to a stream (by id)
        [OperationContract]
        [WebGet]
        [Description("Send PLAY command to the player")]
        bool PlayerPlay(string playerId);

        // Send STOP player command to a stream (by id)
        [OperationContract]
        [WebGet]
        [Description("Send STOP command to the player")]
        bool PlayerStop(string playerId);

        // Send PAUSE player command to a stream (by id)
        [OperationContract]
        [WebGet]
        [Description("Send PAUSE command to the player")]
        bool PlayerPause(string playerId);

        // Send PLAY_NEXT player command to a stream (by id)
        [OperationContract]
        [WebGet]
        [Description("Send play NEXT track command to the player")]
        bool PlayerPlayNext(string playerId);

        // Send PLAY_PREV player command to a stream (by id)
        [OperationContract]
        [WebGet]
        [Description("Send play PREV track command to the player")]
        bool PlayerPlayPrev(string playerId);

        // Update a player
        [OperationContract]
        [WebGet]
        [Description("Add the zone to the player")]
        bool PlayerAddZone(string playerId, string zoneId);

        // Update a player
        [OperationContract]
        [WebGet]
        [Description("Remove the zone from the player")]
        bool PlayerRemoveZone(string playerId, string zoneId);

        // Rename player
        [OperationContract]
        [WebGet]
        [Description("Rename a player")]
        bool RenamePlayer(string playerId, string newPlayerName);

        // Rename a zone
        [OperationContract]
        [WebGet]
        [Description("Rename a zone")]
        bool RenameZone(string zoneId, string newZoneName);

        // Set player volume
        [OperationContract]
        [WebGet]
        [Description("Set a player volume (0..1)")]
        bool SetPlayerVolume(string playerId, float volume);

        // Set player volume (DB)
        [OperationContract]
        [WebGet]
        [Description("Set a player volume in db (-60..0)")]
        bool SetPlayerVolumeDb(string playerId, float volumeDb);

        // Set player mode
        [OperationContract]
        [WebGet]
        [Description("Set player mode (None = 0, RepeatOne = 1, Shuffle = 3, StopAfterThisTrack = 4)")]
        bool SetPlayerMode(string playerId, int mode);

        // Mute player
        [OperationContract]
        [WebGet]
        [Description("Mute a player")]
        bool SetPlayerMute(string playerId, bool mute);

        // Return a current track information
        [OperationContract]
        [WebGet]
        [Description("Get an information about the current player track")]
        Track GetCurrentTrackInfo(string playerId);

        // Play track by index
        [OperationContract]
        [WebGet]
        [Description("Play track by the index")]
        bool PlayerPlayTrackByIndex(string playerId, int trackIndex);

        // Create new player
        [OperationContract]
        [WebGet]
        [Description("Create new player")]
        Player CreatePlayer(string playerName, int playerType);

        #endregion

        #region Workspaces
        // Delete a player
        [OperationContract]
        [WebGet]
        [Description("Delete player")]
        bool DeletePlayer(string playerId);

        // Save workspace
        [OperationContract]
        [WebGet]
        [Description("Save a workspace")]
        bool SaveWorkspace(string fileName);

        // Load a workspace
        [OperationContract]
        [WebGet]
        [Description("Load a workspace")]
        bool LoadWorkspace(string fileName);

        #endregion

        #region Playlists
        // Clear playlist
        [OperationContract]
        [WebGet]
        [Description("Clear (remove all tracks) a current player playlist")]
        bool PlayerClearPlaylist(string playerId);

        // Load playlist from file
        [OperationContract]
        [WebGet]
        [Description("Load a playlist to the player from the file (M3U, M3U8, PLS)")]
        bool PlayerLoadPlaylistFromFile(string playerId, string playlistPath);

        // Add file to a playlist
        [OperationContract]
        [WebGet]
        [Description("Add file or url to the current player playlist at index (-1 to the end, -2 after current track)")]
        bool PlayerAddFileToPlaylist(string playerId, string filePath, int position);

        // Return the current player playlist
        [OperationContract]
        [WebGet]
        [Description("Return all tracks from the current player playlist")]
        List<string> GetPlayerPlaylist(string playerId);

        // Remove file from a playlist
        [OperationContract]
        [WebGet]
        [Description("Remove file or url from the current player playlist at index")]
        bool PlayerRemoveFileFromPlaylist(string playerId, int position);

        // Return all predefined playlist
        [OperationContract]
        [WebGet]
        [Description("Return all predefined playlist")]
        List<string> GetAllPlaylists();

        // Update playlist list (re-read Playlist folder)
        [OperationContract]
        [WebGet]
        [Description("Re-read playlists folder and update plalists list")]
        List<string> UpdatePlaylists();
        #endregion

    }

}
