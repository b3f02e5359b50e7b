/*
 * Status objects read by the status window. PlaybackStatus describes what is playing now, and
 * NextAlarmInfo, which Scheduler.GetNextAlarm returns, names the next alarm due.
 */
namespace TimbreEscolar
{
    public class PlaybackStatus
    {
        public bool isPlaying { get; set; }
        public string currentAlarmId { get; set; }
        public string currentAlarmName { get; set; }
        public string mode { get; set; } // "single", "playlist", "alert"
        public string currentTrackId { get; set; }
        public string currentTrackName { get; set; }
        public string playlistName { get; set; }
        public string startedAt { get; set; }
        public int elapsedSeconds { get; set; }
        public int targetDurationSeconds { get; set; }
        public string durationMode { get; set; } // "fixed" o "full"
        public int volume { get; set; }

        public PlaybackStatus()
        {
            // The defaults describe silence: not playing, mode "idle" (a value outside the listed
            // modes), empty strings rather than null, zero timings and volume 100.
            isPlaying = false;
            currentAlarmId = "";
            currentAlarmName = "";
            mode = "idle";
            currentTrackId = "";
            currentTrackName = "";
            playlistName = "";
            startedAt = "";
            elapsedSeconds = 0;
            targetDurationSeconds = 0;
            durationMode = "fixed";
            volume = 100;
        }
    }

    public class NextAlarmInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string time { get; set; }
        public int secondsUntil { get; set; }
    }
}
