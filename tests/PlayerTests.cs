/*
 * Tests StreamPlayer on the test stream. Playing raises the status texts Buffering... and then the
 * media name, fills MediaName and MediaBitrate, and moves PlayerState through playing, paused and
 * stopped. Pausing raises an empty status text. The second test shows that a null url does
 * nothing, playing the url already playing raises no new status, and an unreachable url leaves the
 * player stopped with empty media fields.
 */
using System;
using System.Collections.Generic;
using Garrador.Yawr.Player;
using WMPLib;
using Xunit;

namespace Garrador.Yawr.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void StreamPlayer_plays_pauses_and_stops_a_stream()
        {
            StreamPlayer player = new StreamPlayer();
            List<string> status = new List<string>();
            player.OnStatusTextChanged += status.Add;

            player.Play(new Uri(Site.Url + "rockfm"));
            Assert.Equal(WMPPlayState.wmppsPlaying, player.PlayerState);
            Assert.Equal(new[] { "Buffering...", "Yawr Test Radio" }, status);
            Assert.Equal("Yawr Test Radio", player.MediaName);
            Assert.Equal("128", player.MediaBitrate);

            player.Pause();
            Assert.Equal(WMPPlayState.wmppsPaused, player.PlayerState);
            Assert.Equal(string.Empty, status[2]);
            player.Stop();
            Assert.Equal(WMPPlayState.wmppsStopped, player.PlayerState);
        }

        [Fact]
        public void StreamPlayer_plays_a_playing_url_once_and_stops_on_an_unreachable_one()
        {
            StreamPlayer player = new StreamPlayer();
            List<string> status = new List<string>();
            player.OnStatusTextChanged += status.Add;

            player.Play(null);
            Assert.Empty(status);
            player.Play(new Uri(Site.Url + "rockfm"));
            player.Play(new Uri(Site.Url + "rockfm"));
            // Only two texts in all: the second Play of the same url adds none.
            Assert.Equal(2, status.Count);

            player.Play(new Uri(Site.Url + "missing"));
            Assert.Equal(WMPPlayState.wmppsStopped, player.PlayerState);
            Assert.Equal(string.Empty, player.MediaName);
            Assert.Equal(string.Empty, player.MediaBitrate);
        }
    }
}
