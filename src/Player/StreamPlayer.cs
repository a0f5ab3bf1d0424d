/*
 * Plays audio streams from a URI through a Windows Media Player control and reports progress to a
 * form. Play, Stop and Pause drive the control. Its PlayStateChange event is turned into status
 * text. On entering the playing state a timer starts that polls the current media name and raises
 * OnMediaChanged when that name changes. The state handler and the timer share the last seen name,
 * and the timer stops when playback stops.
 */
using System;
using WMPLib;
using System.Windows.Forms;

namespace Garrador.Yawr.Player
{
    public delegate void PlayerStatusChangedEventHandler(string status);

    public class StreamPlayer : IDisposable
    {
        public event PlayerStatusChangedEventHandler OnStatusTextChanged;
        public event MethodInvoker OnMediaChanged;

        public StreamPlayer()
        {
            _player = new WindowsMediaPlayer();
            _player.PlayStateChange += _player_PlayStateChange;
            _timer = new Timer();
            _timer.Tick += _timer_Tick;
        }

        /// <summary>
        /// Only instances built with a form raise OnMediaChanged, because the timer tick does
        /// nothing while _form is null.
        /// </summary>
        public StreamPlayer(Form form)
            : this()
        {
            _form = form;
        }

        /// <summary>
        /// Get the current State of the PLayer
        /// </summary>
        public WMPPlayState PlayerState
        {
            get { return _player.playState; }
        }

        /// <summary>
        /// Name of Current Stream
        /// </summary>
        public string MediaName
        {
            get
            {
                if (_player != null && _player.currentMedia != null)
                    return _player.currentMedia.name;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Current bitrate of the stream (in kbps)
        /// </summary>
        public string MediaBitrate
        {
            get
            {
                if (_player != null && _player.currentMedia != null)
                {
                    string bitrate = _player.currentMedia.getItemInfo("Bitrate");
                    int bitrateInt;
                    // The value is read as bits per second and reduced by integer division, so
                    // "128000" gives "128" and "127999" gives "127". A missing or non-numeric
                    // value yields an empty string.
                    if (int.TryParse(bitrate, out bitrateInt))
                        return (bitrateInt / 1000).ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Play the Audio Stream at an URI
        /// </summary>
        public void Play(Uri url)
        {
            if (url == null)
                return;
            // A repeated call for the URI that is already playing is ignored, so the stream is not
            // restarted. A new URI, or any URI while not playing, reloads the player and starts
            // playback.
            if (PlayerState != WMPPlayState.wmppsPlaying || !url.Equals(_currentUri))
            {
                _player.URL = url.AbsoluteUri;
                _player.controls.play();
                _currentUri = url;
            }
        }

        /// <summary>
        /// Stop the stream and the player
        /// </summary>
        public void Stop()
        {
            _player.controls.stop();
        }

        /// <summary>
        /// Pause the PLayer
        /// </summary>
        public void Pause()
        {
            _player.controls.pause();
        }

        private WindowsMediaPlayer _player;
        private Uri _currentUri;
        /// <summary>
        /// Name seen at the last check. It is set when playback starts and updated by each tick
        /// that finds a different name.
        /// </summary>
        private string _currentMediaName;

        private Timer _timer;
        private Form _form;

        private void _timer_Tick(object sender, EventArgs e)
        {
            if (_form != null)
            {
                if (PlayerState == WMPPlayState.wmppsPlaying)
                {
                    if (_currentMediaName != _player.currentMedia.name)
                    {
                        _currentMediaName = _player.currentMedia.name;
                        // Invoke runs the handler on the form's thread and blocks this tick until
                        // the handler returns.
                        _form.Invoke(OnMediaChanged);
                    }
                }
            }
        }

        private void FireOnStatusTextChanged(string message)
        {
            if (OnStatusTextChanged != null)
                OnStatusTextChanged(message);
        }

        private void _player_PlayStateChange(int NewState)
        {
            // With no status subscriber this returns before the switch, so the timer is neither
            // started nor stopped.
            if (OnStatusTextChanged == null)
                return;

            switch (NewState)
            {
                case (int)WMPPlayState.wmppsPlaying:
                    FireOnStatusTextChanged(_player.currentMedia.name);
                    // Recording the name here keeps the first tick from reporting the stream that
                    // just started as a change.
                    _currentMediaName = _player.currentMedia.name;
                    _timer.Start();
                    break;
                case (int)WMPPlayState.wmppsBuffering:
                    FireOnStatusTextChanged("Buffering...");
                    break;
                case (int)WMPPlayState.wmppsReconnecting:
                    FireOnStatusTextChanged("Reconnecting to Stream...");
                    break;
                case (int)WMPPlayState.wmppsStopped:
                    // Stopping the timer ends name polling until the playing state is entered
                    // again.
                    _timer.Stop();
                    break;
                // Each of these states clears the status text.
                case (int)WMPPlayState.wmppsPaused:
                case (int)WMPPlayState.wmppsScanForward:
                case (int)WMPPlayState.wmppsScanReverse:
                case (int)WMPPlayState.wmppsWaiting:
                case (int)WMPPlayState.wmppsMediaEnded:
                case (int)WMPPlayState.wmppsTransitioning:
                case (int)WMPPlayState.wmppsReady:
                    FireOnStatusTextChanged(string.Empty);
                    break;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            // Closes the media currently open in the player.
            _player.close();
        }

        #endregion
    }
}
