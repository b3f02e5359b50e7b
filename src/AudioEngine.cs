/*
 * Plays bell audio through a MediaPlayer that lives on its own STA thread running a WPF
 * dispatcher, and every player call is queued to that thread through InvokeOnPlayer. TriggerAlarm
 * checks an alarm, builds a queue of one or more audio files, and stores the shared playback state
 * under _stateLock. It then starts the first track. A 250 ms timer updates elapsed time, fades the
 * volume near the end of a fixed duration, stops at the target, and moves on when a track's
 * estimated length has passed; the player's MediaEnded event also moves on. Initialize must run
 * first, because player work is dropped while no dispatcher exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace TimbreEscolar
{
    public static class AudioEngine
    {
        /// <summary>
        /// Background STA thread that owns the dispatcher; the MediaPlayer is created and driven
        /// only on this thread.
        /// </summary>
        private static Thread _staThread;
        private static Dispatcher _dispatcher;
        /// <summary>
        /// Stays null if construction fails; every queued player action checks for null and then
        /// does nothing, so status and timing still work without audio.
        /// </summary>
        private static MediaPlayer _player;
        /// <summary>
        /// Calls OnTick every 250 ms on a thread-pool thread; it is what ends fixed-duration alarms
        /// and fades them out.
        /// </summary>
        private static Timer _tickTimer;
        
        /// <summary>
        /// Guards _status and the timing and queue fields below, which the caller's thread, the
        /// timer thread and the dispatcher thread (MediaEnded) all touch.
        /// </summary>
        private static readonly object _stateLock = new object();
        private static PlaybackStatus _status = new PlaybackStatus();
        
        // Control interno de duraciones y archivos
        private static DateTime _playbackStartUtc;
        /// <summary>
        /// Reset whenever a track starts; OnTick compares time since then with
        /// _currentTrackEstimatedDurationSec to decide when to move on.
        /// </summary>
        private static DateTime _trackStartUtc;
        /// <summary>
        /// Default 12 matches the fallback of EstimateAudioDurationSeconds.
        /// </summary>
        private static int _currentTrackEstimatedDurationSec = 12;
        /// <summary>
        /// Applied only to an alarm's first track; AdvanceOrLoopTrack always starts later tracks at
        /// 0.
        /// </summary>
        private static int _startOffsetSec = 0;
        /// <summary>
        /// Read by OnTick to decide whether to fade over the last 2 seconds of a fixed duration.
        /// </summary>
        private static bool _fadeInOut = true;
        
        // Cola de reproducción de la alarma en curso (una o varias pistas)
        private static List<AudioFile> _playlistQueue = new List<AudioFile>();
        /// <summary>
        /// Position in _playlistQueue of the track now playing; wraps to 0 past the end.
        /// </summary>
        private static int _playlistIndex = 0;
        /// <summary>
        /// When true, the queue is reshuffled each time it wraps around.
        /// </summary>
        private static bool _playlistShuffle = false;
        /// <summary>
        /// Shared by all threads through ShuffleList, which locks on it because Random is not
        /// thread-safe.
        /// </summary>
        private static Random _rng = new Random();

        public static void Initialize()
        {
            // Set by the new thread once _dispatcher is assigned, so Initialize does not return
            // before queued player work can be accepted.
            ManualResetEvent readyEvent = new ManualResetEvent(false);

            _staThread = new Thread(() =>
            {
                try
                {
                    _player = new MediaPlayer();
                    _player.MediaEnded += OnMediaEnded;
                }
                catch (Exception ex)
                {
                    // A failure here leaves _player null, but the dispatcher below still starts.
                    Console.WriteLine("[AudioEngine] MediaPlayer init aviso (modo sin tarjeta de sonido): " + ex.Message);
                }
                
                _dispatcher = Dispatcher.CurrentDispatcher;
                readyEvent.Set();
                
                // Blocks this thread while it runs queued player actions for the rest of the
                // process.
                Dispatcher.Run();
            });

            // As a background thread it does not keep the process alive at exit.
            _staThread.IsBackground = true;
            _staThread.SetApartmentState(ApartmentState.STA);
            // The wait that follows gives up after 3 s; if it times out, _dispatcher may still be
            // null and early player calls are skipped without an error.
            _staThread.Start();

            // Esperar a que el hilo se inicialice para continuar
            readyEvent.WaitOne(3000);

            // Timer de monitoreo en milisegundos (250ms) para máxima precisión en sub-segundos
            _tickTimer = new Timer(OnTick, null, 250, 250);
        }

        /// <summary>
        /// While playing, elapsedSeconds is first refreshed from _playbackStartUtc, truncating (7.8
        /// s becomes 7). A field-by-field copy is then built under the lock, so callers never hold
        /// the shared instance.
        /// </summary>
        public static PlaybackStatus GetStatus()
        {
            lock (_stateLock)
            {
                if (_status.isPlaying)
                {
                    _status.elapsedSeconds = Math.Max(0, (int)(DateTime.UtcNow - _playbackStartUtc).TotalSeconds);
                }

                return new PlaybackStatus()
                {
                    isPlaying = _status.isPlaying,
                    currentAlarmId = _status.currentAlarmId,
                    currentAlarmName = _status.currentAlarmName,
                    mode = _status.mode,
                    currentTrackId = _status.currentTrackId,
                    currentTrackName = _status.currentTrackName,
                    playlistName = _status.playlistName,
                    startedAt = _status.startedAt,
                    elapsedSeconds = _status.elapsedSeconds,
                    targetDurationSeconds = _status.targetDurationSeconds,
                    durationMode = _status.durationMode,
                    volume = _status.volume
                };
            }
        }

        /// <summary>
        /// Status is reset to idle values under the lock, and then Stop and Close are queued to the
        /// player thread, so the sound ends shortly after this returns. AdvanceOrLoopTrack and
        /// OnTick both bail out once isPlaying is false.
        /// </summary>
        public static void Stop()
        {
            lock (_stateLock)
            {
                _status.isPlaying = false;
                _status.currentAlarmId = "";
                _status.currentAlarmName = "";
                _status.mode = "idle";
                _status.currentTrackId = "";
                _status.currentTrackName = "";
                _status.playlistName = "";
                _status.startedAt = "";
                _status.elapsedSeconds = 0;
                _status.targetDurationSeconds = 0;
                _status.durationMode = "fixed";
                _playlistQueue.Clear();
            }

            InvokeOnPlayer(delegate
            {
                if (_player != null)
                {
                    _player.Stop();
                    _player.Close();
                }
            });
        }

        /// <summary>
        /// Returns false with a message in error when the alarm is null, its playlist is missing,
        /// no track is usable, or its single file is missing.
        /// </summary>
        public static bool TriggerAlarm(Alarm alarm, string customMode, out string error)
        {
            error = "";
            if (alarm == null)
            {
                error = "Alarma nula.";
                return false;
            }

            // Runs before any validation, so a trigger that fails still silences the current bell
            // and leaves the engine idle.
            Stop();

            // A non-empty customMode wins; otherwise type "playlist" gives "playlist" and any
            // other type gives "single". The value is only reported in the status.
            string mode = !string.IsNullOrEmpty(customMode) ? customMode : (alarm.type == "playlist" ? "playlist" : "single");
            // A volume of 0 or below becomes 100; others are clamped to 10..100, so 5 becomes 10
            // and 150 becomes 100.
            int volume = Math.Max(10, Math.Min(100, alarm.volume > 0 ? alarm.volume : 100));
            string durMode = alarm.durationMode == "until_next" ? "until_next" : "fixed";
            // "until_next" gives a target of 0, which OnTick never stops on, so playback lasts
            // until Stop or the next trigger; a fixed duration of 0 or less becomes 15 s.
            int targetDur = durMode == "until_next" ? 0 : Math.Max(1, alarm.durationSeconds > 0 ? alarm.durationSeconds : 15);

            // Any type other than "playlist" takes the single-file branch.
            if (alarm.type == "playlist")
            {
                Playlist list = Database.GetPlaylistById(alarm.playlistId);
                if (list == null)
                {
                    error = "No se encontró la lista de reproducción asignada.";
                    return false;
                }

                List<AudioFile> queue = new List<AudioFile>();
                if (list.trackIds != null)
                {
                    foreach (string tid in list.trackIds)
                    {
                        AudioFile f = Database.GetAudioById(tid);
                        // Track ids that cannot be found, or whose file is missing from the audio
                        // folder, are skipped rather than failing the whole playlist.
                        if (f != null && File.Exists(Path.Combine(Database.AudioDir, f.fileName))) queue.Add(f);
                    }
                }

                if (queue.Count == 0)
                {
                    error = "La lista de reproducción no contiene pistas de audio válidas.";
                    return false;
                }

                // Sets the initial order; AdvanceOrLoopTrack reshuffles again on each wrap.
                if (list.shuffle && queue.Count > 1)
                {
                    ShuffleList(queue);
                }

                AudioFile first = queue[0];
                // All fields are replaced together under the lock so a concurrent tick never sees
                // a mix of the old and new alarms.
                lock (_stateLock)
                {
                    _playlistQueue = queue;
                    _playlistIndex = 0;
                    _playlistShuffle = list.shuffle;
                    _startOffsetSec = Math.Max(0, alarm.startOffsetSeconds);
                    _fadeInOut = alarm.fadeInOut;

                    // Both clocks start before the physical start is queued, so they run slightly
                    // ahead of the audio.
                    _playbackStartUtc = DateTime.UtcNow;
                    _trackStartUtc = DateTime.UtcNow;
                    // The estimate covers the whole file, with no allowance for the start offset.
                    _currentTrackEstimatedDurationSec = EstimateAudioDurationSeconds(first);

                    _status = new PlaybackStatus()
                    {
                        isPlaying = true,
                        currentAlarmId = alarm.id ?? "manual",
                        currentAlarmName = string.IsNullOrWhiteSpace(alarm.name) ? list.name : alarm.name,
                        mode = mode,
                        currentTrackId = first.id,
                        currentTrackName = first.originalName,
                        playlistName = list.name,
                        startedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        elapsedSeconds = 0,
                        targetDurationSeconds = targetDur,
                        durationMode = durMode,
                        volume = volume
                    };
                }

                // _startOffsetSec is read outside the lock; it holds the value assigned just
                // above.
                StartPhysicalTrack(first, _startOffsetSec, volume);
            }
            else
            {
                AudioFile single = Database.GetAudioById(alarm.audioId);
                if (single == null || !File.Exists(Path.Combine(Database.AudioDir, single.fileName)))
                {
                    error = "No se encontró el archivo de audio asignado.";
                    return false;
                }

                lock (_stateLock)
                {
                    // A one-element queue makes AdvanceOrLoopTrack wrap from index 1 back to 0, so
                    // the file repeats until the duration ends.
                    _playlistQueue = new List<AudioFile>() { single };
                    _playlistIndex = 0;
                    _playlistShuffle = false;
                    _startOffsetSec = Math.Max(0, alarm.startOffsetSeconds);
                    _fadeInOut = alarm.fadeInOut;

                    _playbackStartUtc = DateTime.UtcNow;
                    _trackStartUtc = DateTime.UtcNow;
                    _currentTrackEstimatedDurationSec = EstimateAudioDurationSeconds(single);

                    _status = new PlaybackStatus()
                    {
                        isPlaying = true,
                        currentAlarmId = alarm.id ?? "manual",
                        currentAlarmName = string.IsNullOrWhiteSpace(alarm.name) ? single.originalName : alarm.name,
                        mode = mode,
                        currentTrackId = single.id,
                        currentTrackName = single.originalName,
                        playlistName = "",
                        startedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        elapsedSeconds = 0,
                        targetDurationSeconds = targetDur,
                        durationMode = durMode,
                        volume = volume
                    };
                }

                StartPhysicalTrack(single, _startOffsetSec, volume);
            }

            return true;
        }

        /// <summary>
        /// The alert is wrapped in a transient Alarm with an "emg_" id, a fixed duration (60 s if
        /// unset), no offset, no fade and volume 100 if unset. It is then passed to TriggerAlarm
        /// with mode "emergency", which stops whatever is playing.
        /// </summary>
        public static bool TriggerEmergency(SpecialAlert alert, out string error)
        {
            error = "";
            if (alert == null) { error = "Alerta especial no encontrada."; return false; }

            // Creamos una alarma transiente en memoria para reproducir el emergente
            Alarm tempAlarm = new Alarm()
            {
                id = "emg_" + alert.id,
                name = "EMERGENCIA: " + alert.name,
                type = alert.type,
                audioId = alert.audioId,
                playlistId = alert.playlistId,
                durationMode = "fixed",
                durationSeconds = alert.durationSeconds > 0 ? alert.durationSeconds : 60,
                startOffsetSeconds = 0,
                volume = alert.volume > 0 ? alert.volume : 100,
                fadeInOut = false
            };

            return TriggerAlarm(tempAlarm, "emergency", out error);
        }

        // ---------------------------
        // INTERNALS OF PLAYER
        // ---------------------------
        private static void StartPhysicalTrack(AudioFile af, int offsetSeconds, int volumePercent)
        {
            // Silently returns if the file has vanished, even though the caller may already have
            // put this track into the status.
            if (af == null) return;

            string fullPath = Path.Combine(Database.AudioDir, af.fileName);
            if (!File.Exists(fullPath)) return;

            InvokeOnPlayer(delegate
            {
                if (_player == null) return;
                
                _player.Stop();
                _player.Open(new Uri(fullPath, UriKind.Absolute));
                // Percent is mapped to the player's 0..1 range, so 80 becomes 0.8.
                _player.Volume = Math.Max(0.0, Math.Min(1.0, volumePercent / 100.0));

                if (offsetSeconds > 0)
                {
                    _player.Position = TimeSpan.FromSeconds(offsetSeconds);
                }

                _player.Play();
            });
        }

        /// <summary>
        /// Runs on the dispatcher thread when a file finishes and moves on the same way a tick
        /// does.
        /// </summary>
        private static void OnMediaEnded(object sender, EventArgs e)
        {
            AdvanceOrLoopTrack();
        }

        /// <summary>
        /// The next track is chosen under the lock and started outside it. With three tracks, index
        /// 2 goes to 3, wraps to 0, and the queue is reshuffled if shuffle is on.
        /// </summary>
        private static void AdvanceOrLoopTrack()
        {
            AudioFile nextTrack = null;
            int vol = 100;

            lock (_stateLock)
            {
                // Returns when stopped or the queue is empty, so a late MediaEnded after Stop does
                // not restart audio.
                if (!_status.isPlaying || _playlistQueue == null || _playlistQueue.Count == 0) return;

                _playlistIndex++;
                if (_playlistIndex >= _playlistQueue.Count)
                {
                    _playlistIndex = 0;
                    if (_playlistShuffle && _playlistQueue.Count > 1)
                    {
                        ShuffleList(_playlistQueue);
                    }
                }

                nextTrack = _playlistQueue[_playlistIndex];
                _status.currentTrackId = nextTrack.id;
                _status.currentTrackName = nextTrack.originalName;
                _trackStartUtc = DateTime.UtcNow;
                _currentTrackEstimatedDurationSec = EstimateAudioDurationSeconds(nextTrack);
                // Uses the base volume rather than any faded one; the next tick reapplies a fade
                // if the window is still open.
                vol = _status.volume;
            }

            if (nextTrack != null)
            {
                StartPhysicalTrack(nextTrack, 0, vol);
            }
        }

        private static void OnTick(object state)
        {
            bool shouldStopAll = false;
            bool shouldLoopTrack = false;
            // Stays 1.0 unless the fade branch runs, and at 1.0 no volume change is sent.
            double dynamicFadeFactor = 1.0;
            int currentBaseVol = 100;

            lock (_stateLock)
            {
                if (!_status.isPlaying) return;

                // Counts from the alarm's start across all tracks, not from the current track.
                var totalElapsed = (DateTime.UtcNow - _playbackStartUtc).TotalSeconds;
                _status.elapsedSeconds = Math.Max(0, (int)totalElapsed);
                currentBaseVol = _status.volume;

                // Evaluar cuándo detenerse (Duración Fija)
                if (_status.durationMode == "fixed" && _status.targetDurationSeconds > 0)
                {
                    // With a 15 s target, playback stops at the first tick at or after 15.0 s. At
                    // 14.0 s, with fading on, the factor is (15 - 14) / 2 = 0.5, and it never
                    // falls below 0.1.
                    if (totalElapsed >= _status.targetDurationSeconds)
                    {
                        shouldStopAll = true;
                    }
                    else if (_fadeInOut && (_status.targetDurationSeconds - totalElapsed) <= 2.0)
                    {
                        // Desvanecimiento suave en los últimos 2 segundos
                        dynamicFadeFactor = Math.Max(0.1, (_status.targetDurationSeconds - totalElapsed) / 2.0);
                    }
                }

                if (!shouldStopAll)
                {
                    // Verificar si el archivo actual finalizó por su longitud sin llegar al target de la alarma
                    var trackElapsed = (DateTime.UtcNow - _trackStartUtc).TotalSeconds;
                    // When the estimated length has passed, the next track starts; a single-file
                    // queue replays its file.
                    if (trackElapsed >= _currentTrackEstimatedDurationSec)
                    {
                        shouldLoopTrack = true;
                    }
                }

                // Stop and AdvanceOrLoopTrack take _stateLock again (a lock is reentrant) and only
                // queue the player's work. They run before the lock is released, so a bell triggered
                // after the checks above is never stopped or advanced by this tick.
                if (shouldStopAll)
                {
                    Stop();
                    return;
                }

                if (shouldLoopTrack)
                {
                    AdvanceOrLoopTrack();
                    return;
                }
            }

            // Procesar fade-out dinámico en el control de volumen del sonido local
            if (dynamicFadeFactor < 0.99)
            {
                // For example, a base volume of 80 with a factor of 0.5 gives 0.4.
                double newVol = currentBaseVol / 100.0 * dynamicFadeFactor;
                InvokeOnPlayer(delegate
                {
                    if (_player != null) _player.Volume = Math.Max(0.0, Math.Min(1.0, newVol));
                });
            }
        }

        /// <summary>
        /// For .wav files, reads the 32-bit byte rate at offset 28 of a 44-byte header and divides
        /// the data length by it: 1,764,044 bytes at 176,400 bytes/s gives 10 s. Otherwise it uses
        /// sizeBytes / 16000, about 128 kbit/s, clamped to 5..600. Errors and missing data give 12.
        /// </summary>
        private static int EstimateAudioDurationSeconds(AudioFile af)
        {
            if (af == null) return 12;
            try
            {
                string fullPath = Path.Combine(Database.AudioDir, af.fileName);
                if (File.Exists(fullPath))
                {
                    if (af.fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var br = new BinaryReader(fs))
                        {
                            if (fs.Length >= 44)
                            {
                                fs.Seek(28, SeekOrigin.Begin);
                                int byteRate = br.ReadInt32();
                                if (byteRate > 0)
                                {
                                    int sec = (int)((fs.Length - 44) / byteRate);
                                    // Results under 1 s fall through to the size-based estimate.
                                    if (sec >= 1) return sec;
                                }
                            }
                        }
                    }
                }
                if (af.sizeBytes > 0)
                {
                    // Aproximación heurística general ( ~128kbps )
                    int approx = (int)(af.sizeBytes / 16000L);
                    // For example, 480,000 bytes gives 30 s, while 40,000 bytes gives 2, which is
                    // raised to 5.
                    return Math.Max(5, Math.Min(600, approx));
                }
            }
            catch { }
            return 12;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: each position from the end swaps with a random index at
        /// or below it.
        /// </summary>
        private static void ShuffleList<T>(List<T> list)
        {
            lock (_rng)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = _rng.Next(i + 1);
                    T temp = list[i];
                    list[i] = list[j];
                    list[j] = temp;
                }
            }
        }

        /// <summary>
        /// Queues the action asynchronously and returns at once; nothing happens when _dispatcher
        /// is null, and exceptions from queuing or from the action are swallowed.
        /// </summary>
        private static void InvokeOnPlayer(Action action)
        {
            try
            {
                if (_dispatcher != null)
                {
                    _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        try { action(); } catch { }
                    }));
                }
            }
            catch { }
        }
    }
}
