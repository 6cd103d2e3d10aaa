/*
 * Tests FilePlayer directly, without the HTTP service. Each test builds a player on one zone, adds
 * small files written into its own temporary folder, and checks its state, track order, playlist
 * edits and zones. Every test's constructor initializes BASS on the no-sound device. The assembly
 * attribute makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MzapService.Models;
using Un4seen.Bass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MzapService.Tests
{
    public class FilePlayerTests
    {
        /// <summary>
        /// A fresh folder per instance, and xUnit builds one instance per test, so file names from
        /// different tests never collide.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly Zone zone;

        public FilePlayerTests()
        {
            Bass.BASS_Init(0, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
            zone = new Zone(0, 0, "Zone");
        }

        // A WAV header's few bytes are an audio file to the stand-in.
        internal static string Write(string folder, string name, string text = "RIFF\0\0\0\0WAVE")
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private FilePlayer NewPlayer(params string[] names)
        {
            FilePlayer player = new FilePlayer("Test", new List<Zone> { zone });
            // Names ending in .txt get plain text and all other names get the WAV header; each add
            // must succeed.
            foreach (string name in names)
                Assert.True(player.AddFileToPlaylist(Write(folder, name, name.EndsWith(".txt") ? "text" : "RIFF\0\0\0\0WAVE")));
            return player;
        }

        [Fact]
        public void PlaysThePlaylistIntoItsZones()
        {
            FilePlayer player = NewPlayer("a.wav", "b.wav");
            player.Play();
            Assert.Equal(BASSActive.BASS_ACTIVE_PLAYING, player.State);
            Assert.Equal("a", player.CurrentTrack.Title);
            // Once playing, the player's stream in the zone has a nonzero handle.
            Assert.NotEqual(0, player.PlayerZones[0].Channel);

            player.Stop();
            Assert.Equal(BASSActive.BASS_ACTIVE_STOPPED, player.State);
        }

        [Theory]
        [InlineData(PlayerMode.None, "1 -1 0")]
        [InlineData(PlayerMode.RepeatAll, "1 0 1")]
        [InlineData(PlayerMode.RepeatOne, "0 0 0")]
        [InlineData(PlayerMode.StopAfterThisTrack, "-1 -1 -1")]
        public void NextAndPrevFollowTheMode(PlayerMode mode, string expected)
        {
            FilePlayer player = NewPlayer("a.wav", "b.wav");
            player.SetPalyerMode(mode);
            player.Play();
            var played = new List<int>();
            // Traced for tracks a(0) and b(1), starting with a playing, where -1 means not
            // playing. None goes to 1, stops past the end, then Prev plays 0. RepeatAll wraps 1,
            // 0, 1. RepeatOne stays on 0. StopAfterThisTrack stops at the first move.
            foreach (Action move in new Action[] { player.Next, player.Next, player.Prev })
            {
                move();
                played.Add(player.State == BASSActive.BASS_ACTIVE_PLAYING ? player.CurrentTrackId : -1);
            }
            Assert.Equal(expected, String.Join(" ", played));
        }

        [Fact]
        public void SkipsAFileThatIsNoAudio()
        {
            FilePlayer player = NewPlayer("a.wav", "bad.txt", "c.wav");
            player.Play();
            // Next from a passes over bad.txt at index 1 and lands on c at index 2.
            player.Next();
            Assert.Equal(2, player.CurrentTrackId);
            Assert.Equal("c", player.CurrentTrack.Title);
            Assert.Equal(BASSActive.BASS_ACTIVE_PLAYING, player.State);
        }

        [Fact]
        public void PausesAndResumes()
        {
            FilePlayer player = NewPlayer("a.wav", "b.wav");
            player.Play();
            player.Next();
            player.Pause();
            Assert.Equal(BASSActive.BASS_ACTIVE_PAUSED, player.State);
            player.Play();
            Assert.Equal(BASSActive.BASS_ACTIVE_PLAYING, player.State);
            Assert.Equal(1, player.CurrentTrackId);
        }

        [Fact]
        public void AddsAndRemovesPlaylistFiles()
        {
            FilePlayer player = NewPlayer("a.wav", "b.wav");
            // From a b: -1 appends c, -2 puts d at index 1 to give a d b c, and 1 then puts e at
            // index 1. A missing file is refused.
            Assert.True(player.AddFileToPlaylist(Write(folder, "c.wav"), -1));
            Assert.True(player.AddFileToPlaylist(Write(folder, "d.wav"), -2));
            Assert.True(player.AddFileToPlaylist(Write(folder, "e.wav"), 1));
            Assert.False(player.AddFileToPlaylist(Path.Combine(folder, "missing.wav")));
            Assert.Equal("a e d b c", String.Join(" ", player.Playlist.Select(Path.GetFileNameWithoutExtension)));

            // Five entries have indexes 0 to 4, so 5 is refused and 4 removes the last one.
            Assert.False(player.RemoveFileFromPlaylist(5));
            Assert.True(player.RemoveFileFromPlaylist(4));
            Assert.Equal(4, player.Playlist.Count);
        }

        [Theory]
        [InlineData("list.m3u", "#EXTM3U\n#EXTINF:-1,A\nsub/a.wav\n\nhttp://localhost:1/radio\n")]
        [InlineData("list.pls", "[playlist]\nFile1=sub/a.wav\nTitle1=A\nFile2=http://localhost:1/radio\nNumberOfEntries=2\n")]
        public void LoadsAPlaylistFile(string name, string text)
        {
            // Relative entries resolve against the playlist's folder, comment and blank lines are
            // skipped, and the URL is kept as written.
            Write(folder, "sub/a.wav");
            FilePlayer player = NewPlayer();
            Assert.True(player.LoadPlaylist(Write(folder, name, text)));
            Assert.Equal(new[] { Path.Combine(folder, "sub/a.wav"), "http://localhost:1/radio" }, player.Playlist);
        }

        [Fact]
        public void AddsAZoneOnceAndJoinsItWhilePlaying()
        {
            FilePlayer player = NewPlayer("a.wav");
            // The zone from NewPlayer is already there, so adding it again is refused; a zone
            // added during playback gets its own channel at once.
            Assert.False(player.AddZone(zone));

            player.Play();
            Assert.True(player.AddZone(new Zone(1, 0, "Second")));
            Assert.NotEqual(0, player.PlayerZones[1].Channel);
        }
    }
}
