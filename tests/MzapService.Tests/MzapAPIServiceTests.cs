/*
 * Tests the API end to end. A static class starts the service once, as Program.Start does, on test
 * ports and with a temporary playlists folder. Each test then sends HTTP GET requests and reads
 * the XML answers by local element name, so XML namespaces do not matter. All tests share the one
 * service, with its zones, cached playlists and any players earlier tests left behind. Each test
 * creates its own player, so tests do not depend on each other's players.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using MzapService.API;
using Xunit;

namespace MzapService.Tests
{
    // The one service as Program opens it, called over HTTP.
    public static class Service
    {
        /// <summary>
        /// Serves as the playlists folder and holds the test files; WorkspacesFolder keeps its
        /// default.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        public static readonly int Devices;

        /// <summary>
        /// Runs once, on the first use of Service. The settings must change before Program.Start
        /// reads the addresses.
        /// </summary>
        static Service()
        {
            Settings.getInstance().RestAddress = "http://localhost:18080/mzap";
            Settings.getInstance().StatusAddress = "net.tcp://localhost:18081/status";
            Settings.getInstance().PlaylistsFolder = Folder;
            Program.Start(new MzapAPIService());
            // Zones exist only after this call, so every test finds them in place.
            Devices = int.Parse(Call("InitAsioDevices").Value);
        }

        public static XElement Call(string operation)
        {
            // The operation name and query go straight into the URL, and the answer is parsed as
            // one XML element.
            return XElement.Parse(new WebClient().DownloadString($"{Settings.getInstance().RestAddress}/{operation}"));
        }

        public static bool Ok(string operation)
        {
            // Compares the root element's text: only "true" counts as success.
            return Call(operation).Value == "true";
        }

        public static string Field(this XElement element, string name)
        {
            // Finds the first descendant in document order with that local name, and throws when
            // none matches.
            return element.Descendants().First(a => a.Name.LocalName == name).Value;
        }

        // A player in the first zone with the given files or URLs.
        public static string NewPlayer(params string[] files)
        {
            // Creates a player of type 0 named Test and reads the new player's id from the answer.
            string id = Call("CreatePlayer?playerName=Test&playerType=0").Field("Id");
            Assert.True(Ok($"PlayerAddZone?playerId={id}&zoneId=0-0"));
            foreach (string file in files)
            {
                // Anything containing :// is taken as a URL and passed unchanged; other names
                // become WAV files in Folder.
                string path = file.Contains("://") ? file : FilePlayerTests.Write(Folder, file);
                // Position -1 appends, so the playlist keeps the given order.
                Assert.True(Ok($"PlayerAddFileToPlaylist?playerId={id}&filePath={Uri.EscapeDataString(path)}&position=-1"));
            }
            return id;
        }
    }

    public class MzapAPIServiceTests
    {
        [Fact]
        public void StartsAtTheSettingsAddress()
        {
            Assert.Equal("ArrayOfPlayer", Service.Call("GetPlayers").Name.LocalName);
        }

        [Fact]
        public void ListsDevicesAndZones()
        {
            // Two devices open at start. A second InitAsioDevices opens none and adds no zone, so
            // there are still three zones, including 0-0, 0-2 and 1-0.
            Assert.Equal(2, Service.Devices);
            Assert.Equal(0, int.Parse(Service.Call("InitAsioDevices").Value));
            Assert.Equal(3, Service.Call("GetZones").Elements().Count());
            Assert.Equal(2, Service.Call("GetAllAsioOutputDevices").Elements().Count());
            Assert.Equal("ASIO stand-in 1", Service.Call("GetAllAsioInputDevices").Elements().Single().Field("name"));

            // The settings stay on the shared Zone object, so GetZoneById reads them back.
            Assert.True(Service.Ok("SetZoneMute?zoneId=1-0&mute=true"));
            Assert.True(Service.Ok("RenameZone?zoneId=1-0&newZoneName=Garden"));
            XElement zone = Service.Call("GetZoneById?zoneId=1-0");
            Assert.Equal("Garden", zone.Field("Name"));
            Assert.Equal("true", zone.Field("Muted"));
        }

        [Fact]
        public void CreatesRenamesAndDeletesPlayers()
        {
            string id = Service.NewPlayer();
            Assert.True(Service.Ok($"RenamePlayer?playerId={id}&newPlayerName=Kitchen"));
            // Joining 0-2 and leaving 0-0 leaves 0-2 as the player's only zone.
            Assert.True(Service.Ok($"PlayerAddZone?playerId={id}&zoneId=0-2"));
            Assert.True(Service.Ok($"PlayerRemoveZone?playerId={id}&zoneId=0-0"));
            XElement player = Service.Call($"GetPlayerById?playerId={id}");
            Assert.Equal("Kitchen", player.Field("Name"));
            Assert.Equal("0-2", player.Element(player.Name.Namespace + "PlayerZones").Field("Id"));

            Assert.True(Service.Ok($"DeletePlayer?playerId={id}"));
            // Value joins the text of every remaining player, so the deleted id appears nowhere in
            // it.
            Assert.DoesNotContain(id, Service.Call("GetPlayers").Value);
        }

        [Fact]
        public void PlaysPausesAndMovesThroughTracks()
        {
            string id = Service.NewPlayer("a.wav", "b.wav");
            Assert.True(Service.Ok($"PlayerPlay?playerId={id}"));
            Assert.Equal("a", Service.Call($"GetCurrentTrackInfo?playerId={id}").Field("Title"));
            Assert.True(Service.Ok($"PlayerPlayNext?playerId={id}"));
            Assert.Equal("b", Service.Call($"GetCurrentTrackInfo?playerId={id}").Field("Title"));
            Assert.True(Service.Ok($"PlayerPlayPrev?playerId={id}"));
            // After Prev, index 1 jumps straight back to b.
            Assert.True(Service.Ok($"PlayerPlayTrackByIndex?playerId={id}&trackIndex=1"));
            Assert.Equal("b", Service.Call($"GetCurrentTrackInfo?playerId={id}").Field("Title"));

            Assert.True(Service.Ok($"PlayerPause?playerId={id}"));
            Assert.Equal("BASS_ACTIVE_PAUSED", Service.Call($"GetPlayerById?playerId={id}").Field("State"));
            Assert.True(Service.Ok($"PlayerStop?playerId={id}"));
            Assert.Equal("BASS_ACTIVE_STOPPED", Service.Call($"GetPlayerById?playerId={id}").Field("State"));
        }

        [Fact]
        public void SetsVolumeMuteAndMode()
        {
            string id = Service.NewPlayer("a.wav");
            Assert.True(Service.Ok($"SetPlayerVolume?playerId={id}&volume=0.5"));
            Assert.Equal(0.5, double.Parse(Service.Call($"GetPlayerById?playerId={id}").Field("Volume")), 3);
            Assert.True(Service.Ok($"SetPlayerVolumeDb?playerId={id}&volumeDb=-20"));
            Assert.True(Service.Ok($"SetPlayerMute?playerId={id}&mute=true"));
            Assert.True(Service.Ok($"SetPlayerMode?playerId={id}&mode=1"));
            XElement player = Service.Call($"GetPlayerById?playerId={id}");
            // -20 dB reads back as an amplitude of 0.1, since 10^(-20/20) = 0.1.
            Assert.Equal(0.1, double.Parse(player.Field("Volume")), 3);
            Assert.Equal("true", player.Field("Muted"));
            Assert.Equal("RepeatOne", player.Field("Mode"));
        }

        [Fact]
        public void ListsLoadsAndEditsPlaylists()
        {
            string id = Service.NewPlayer();
            FilePlayerTests.Write(Service.Folder, "a.wav");
            string list = FilePlayerTests.Write(Service.Folder, "list.m3u", "#EXTM3U\na.wav\n");
            // This first call fills the playlist cache, and list.m3u is already on disk, so it is
            // in the list.
            Assert.Contains(list, Service.Call("GetAllPlaylists").Value);

            Assert.True(Service.Ok($"PlayerLoadPlaylistFromFile?playerId={id}&playlistPath={Uri.EscapeDataString(list)}"));
            // Adding the playlist file itself at 0 gives list.m3u, a.wav; removing position 0 then
            // leaves a.wav.
            Assert.True(Service.Ok($"PlayerAddFileToPlaylist?playerId={id}&filePath={Uri.EscapeDataString(list)}&position=0"));
            Assert.True(Service.Ok($"PlayerRemoveFileFromPlaylist?playerId={id}&position=0"));
            Assert.Equal(Path.Combine(Service.Folder, "a.wav"), Service.Call($"GetPlayerPlaylist?playerId={id}").Value);
            Assert.True(Service.Ok($"PlayerClearPlaylist?playerId={id}"));
            Assert.Empty(Service.Call($"GetPlayerPlaylist?playerId={id}").Elements());

            string added = FilePlayerTests.Write(Service.Folder, "new.pls", "[playlist]\nFile1=a.wav\n");
            // new.pls is missing from the cached list until UpdatePlaylists reads the folder
            // again.
            Assert.DoesNotContain(added, Service.Call("GetAllPlaylists").Value);
            Assert.Contains(added, Service.Call("UpdatePlaylists").Value);
        }

        [Fact]
        public void SavesAndLoadsAWorkspace()
        {
            string id = Service.NewPlayer("a.wav");
            Assert.True(Service.Ok($"SetPlayerMode?playerId={id}&mode=4"));
            Assert.True(Service.Ok("RenameZone?zoneId=0-0&newZoneName=Hall"));
            string file = Path.Combine(Service.Folder, "workspace.xml");
            // The full path is cut to its file name, so the workspace lands in the workspaces
            // folder and not at file.
            Assert.True(Service.Ok($"SaveWorkspace?fileName={Uri.EscapeDataString(file)}"));
            Assert.False(File.Exists(file));

            Assert.True(Service.Ok($"DeletePlayer?playerId={id}"));
            Assert.True(Service.Ok("RenameZone?zoneId=0-0&newZoneName=Other"));
            // Loading by the bare name finds that same file. The deleted player comes back with
            // its id, mode and zone, and the zone gets its saved name again.
            Assert.True(Service.Ok("LoadWorkspace?fileName=workspace.xml"));
            Assert.Equal("Hall", Service.Call("GetZoneById?zoneId=0-0").Field("Name"));
            XElement player = Service.Call($"GetPlayerById?playerId={id}");
            Assert.Equal("StopAfterThisTrack", player.Field("Mode"));
            Assert.Equal("0-0", player.Element(player.Name.Namespace + "PlayerZones").Field("Id"));
            Assert.True(Service.Ok($"PlayerPlay?playerId={id}"));
            Assert.Equal("a", Service.Call($"GetCurrentTrackInfo?playerId={id}").Field("Title"));
        }

        [Fact]
        public void PlaysAnInternetStreamAndSkipsADeadOne()
        {
            HttpListener radio = new HttpListener();
            radio.Prefixes.Add("http://localhost:18555/radio/");
            radio.Start();
            // Answers one request with an icy-name header and a few bytes, then closes.
            Task.Run(() =>
            {
                HttpListenerContext context = radio.GetContext();
                context.Response.AddHeader("icy-name", "Test Radio");
                context.Response.OutputStream.Write(new byte[] { 0xFF, 0xFB, 0, 0 }, 0, 4);
                context.Response.Close();
            });

            // Nothing listens at the first URL, so playing it fails and the player moves on to the
            // radio at index 1.
            string id = Service.NewPlayer("http://localhost:1/dead", "http://localhost:18555/radio/");
            Assert.True(Service.Ok($"PlayerPlay?playerId={id}"));
            XElement player = Service.Call($"GetPlayerById?playerId={id}");
            radio.Stop();
            Assert.Equal("Stream", player.Field("Source"));
            Assert.Equal("1", player.Field("CurrentTrackId"));
            // The title comes from the icy-name header.
            Assert.Equal("Test Radio", player.Field("Title"));
        }

        [Fact]
        public void RefusesUnknownIdsBadIndexesAndMissingFiles()
        {
            string id = Service.NewPlayer("a.wav");
            Assert.False(Service.Ok("PlayerPlay?playerId=unknown"));
            Assert.False(Service.Ok($"PlayerAddZone?playerId={id}&zoneId=unknown"));
            // An unknown player comes back as a nil element rather than an error.
            Assert.Equal("true", Service.Call("GetPlayerById?playerId=unknown").Attributes().First(a => a.Name.LocalName == "nil").Value);
            // The player has one track, so index 1 is out of range.
            Assert.False(Service.Ok($"PlayerPlayTrackByIndex?playerId={id}&trackIndex=1"));
            Assert.False(Service.Ok("LoadWorkspace?fileName=missing.xml"));
        }
    }
}
