// Stand-in for Windows Media Player's COM control (WMPLib), a renderer that is not rebuilt here.
// No sound: play opens the URL, takes the media name from the stream's icy-name header or else the
// URL's file name and the bitrate from icy-br, and raises the play states synchronously.
using System;
using System.IO;
using System.Net;

namespace WMPLib
{
    /// <summary>
    /// controls.play() builds a Media from the URL's response headers, moving playState from
    /// buffering to playing, or to stopped on any failure; stop and pause only set the state.
    /// </summary>
    public enum WMPPlayState
    {
        wmppsUndefined, wmppsStopped, wmppsPaused, wmppsPlaying, wmppsScanForward, wmppsScanReverse,
        wmppsBuffering, wmppsWaiting, wmppsMediaEnded, wmppsTransitioning, wmppsReady, wmppsReconnecting
    }

    public delegate void PlayStateChangeEventHandler(int NewState);

    public class WindowsMediaPlayer
    {
        public event PlayStateChangeEventHandler PlayStateChange;

        public WindowsMediaPlayer()
        {
            controls = new Controls(this);
        }

        /// <summary>
        /// Setting URL starts nothing in this stub, whereas the real control with its default
        /// autoStart begins playback.
        /// </summary>
        public string URL { get; set; }
        public Controls controls { get; private set; }
        public Media currentMedia { get; private set; }
        public WMPPlayState playState { get; private set; }

        public void close()
        {
            currentMedia = null;
            playState = WMPPlayState.wmppsUndefined;
        }

        internal void Open()
        {
            SetState(WMPPlayState.wmppsBuffering);
            try
            {
                using (WebResponse response = WebRequest.Create(URL).GetResponse())
                {
                    string name = response.Headers["icy-name"];
                    string bitrate = response.Headers["icy-br"];
                    currentMedia = new Media(string.IsNullOrEmpty(name) ? Path.GetFileName(new Uri(URL).LocalPath) : name,
                                             string.IsNullOrEmpty(bitrate) ? string.Empty : (int.Parse(bitrate) * 1000).ToString());
                }
            }
            catch (Exception)
            {
                currentMedia = null;
                SetState(WMPPlayState.wmppsStopped);
                return;
            }
            SetState(WMPPlayState.wmppsPlaying);
        }

        internal void SetState(WMPPlayState state)
        {
            playState = state;
            if (PlayStateChange != null)
                PlayStateChange((int)state);
        }
    }

    public class Controls
    {
        private readonly WindowsMediaPlayer _player;

        internal Controls(WindowsMediaPlayer player)
        {
            _player = player;
        }

        public void play() { _player.Open(); }
        public void stop() { _player.SetState(WMPPlayState.wmppsStopped); }
        public void pause() { _player.SetState(WMPPlayState.wmppsPaused); }
    }

    public class Media
    {
        private readonly string _bitrate;

        internal Media(string name, string bitrate)
        {
            this.name = name;
            _bitrate = bitrate;
        }

        public string name { get; private set; }

        public string getItemInfo(string item)
        {
            return item == "Bitrate" ? _bitrate : string.Empty;
        }
    }
}
