/*
 * Plain data classes for the stored configuration. AppConfig holds one list for each kind of
 * record, and records point to each other by string id, such as Alarm.profileId, Alarm.audioId,
 * Alarm.playlistId and Playlist.trackIds. Constructors fill in defaults so that a new object has
 * no null lists. User carries a password hash and salt, and ToDto gives a copy of it without those
 * two fields.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TimbreEscolar
{
    public class User
    {
        public string id { get; set; }
        public string username { get; set; }
        public string displayName { get; set; }
        public string role { get; set; } // "admin", "gestor"
        public string passwordHash { get; set; }
        public string passwordSalt { get; set; }
        public string createdAt { get; set; }

        /// <summary>
        /// Copies every field except passwordHash and passwordSalt into a new UserDto, so the
        /// result carries no credential data.
        /// </summary>
        public UserDto ToDto()
        {
            return new UserDto
            {
                id = this.id,
                username = this.username,
                displayName = this.displayName,
                role = this.role,
                createdAt = this.createdAt
            };
        }
    }

    public class UserDto
    {
        public string id { get; set; }
        public string username { get; set; }
        public string displayName { get; set; }
        public string role { get; set; }
        public string createdAt { get; set; }
    }

    public class AudioFile
    {
        public string id { get; set; }
        public string fileName { get; set; }
        public string originalName { get; set; }
        public long sizeBytes { get; set; }
        public string uploadedBy { get; set; }
        public string uploadedAt { get; set; }
    }

    public class Playlist
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// The constructor sets this to an empty list, so a new Playlist can be added to or
        /// enumerated without a null check.
        /// </summary>
        public List<string> trackIds { get; set; }
        public bool shuffle { get; set; }

        public Playlist()
        {
            trackIds = new List<string>();
        }
    }

    public class ScheduleProfile
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    public class Alarm
    {
        public string id { get; set; }
        /// <summary>
        /// Refers to a ScheduleProfile by its id, the same kind of id that
        /// AppConfig.activeProfileId holds.
        /// </summary>
        public string profileId { get; set; }
        public string name { get; set; }
        public string time { get; set; } // Formato "08:30"
        /// <summary>
        /// ISO numbering, as Scheduler.GetIsoDayOfWeek gives it: Monday is 1 and Sunday is 7.
        /// </summary>
        public List<int> days { get; set; } // 1=Lunes, 2=Martes, ..., 7=Domingo
        public bool enabled { get; set; }
        public string type { get; set; } // "single" o "playlist"
        /// <summary>
        /// The type field decides whether audioId or playlistId applies. The constructor sets both
        /// to empty strings rather than null.
        /// </summary>
        public string audioId { get; set; }
        public string playlistId { get; set; }
        public string durationMode { get; set; } // "fixed" o "full"
        public int durationSeconds { get; set; }
        public int startOffsetSeconds { get; set; }
        public int volume { get; set; }
        public bool fadeInOut { get; set; }

        /// <summary>
        /// The defaults give an enabled single-track alarm on days 1 to 5, which is Monday to
        /// Friday in ISO numbering. It plays for a fixed 15 seconds from offset 0 at volume 100
        /// with fading on.
        /// </summary>
        public Alarm()
        {
            days = new List<int> { 1, 2, 3, 4, 5 }; // Por defecto L-V
            enabled = true;
            type = "single";
            audioId = "";
            playlistId = "";
            durationMode = "fixed";
            durationSeconds = 15;
            startOffsetSeconds = 0;
            volume = 100;
            fadeInOut = true;
        }
    }

    public class Holiday
    {
        public string id { get; set; }
        public string name { get; set; }
        public string startDate { get; set; } // "YYYY-MM-DD"
        public string endDate { get; set; } // "YYYY-MM-DD"
    }

    public class SpecialAlert
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; } // "single" o "playlist"
        public string audioId { get; set; }
        public string playlistId { get; set; }
        /// <summary>
        /// Unlike Alarm, this has no time, days, durationMode or start offset. It also has no
        /// constructor, so volume and durationSeconds start at 0 and the strings start at null.
        /// </summary>
        public int durationSeconds { get; set; }
        public int volume { get; set; }
    }

    public class AuditLog
    {
        public string id { get; set; }
        /// <summary>
        /// Stored as a string, like every date and time in these models (createdAt, uploadedAt,
        /// time, startDate, endDate).
        /// </summary>
        public string timestamp { get; set; }
        public string username { get; set; }
        public string role { get; set; }
        public string action { get; set; }
        public string details { get; set; }
        public string ip { get; set; }
    }

    public class AppConfig
    {
        public bool systemEnabled { get; set; }
        public string activeProfileId { get; set; }
        public int port { get; set; }
        public List<User> users { get; set; }
        public List<ScheduleProfile> profiles { get; set; }
        public List<Alarm> alarms { get; set; }
        public List<AudioFile> audioFiles { get; set; }
        public List<Playlist> playlists { get; set; }
        public List<Holiday> holidays { get; set; }
        public List<SpecialAlert> specialAlerts { get; set; }
        public List<AuditLog> logs { get; set; }

        /// <summary>
        /// Starts enabled, with activeProfileId "normal" and port 8080. Every list is created
        /// empty, so code can add to or enumerate a new config without null checks.
        /// </summary>
        public AppConfig()
        {
            systemEnabled = true;
            activeProfileId = "normal";
            port = 8080;
            users = new List<User>();
            profiles = new List<ScheduleProfile>();
            alarms = new List<Alarm>();
            audioFiles = new List<AudioFile>();
            playlists = new List<Playlist>();
            holidays = new List<Holiday>();
            specialAlerts = new List<SpecialAlert>();
            logs = new List<AuditLog>();
        }
    }
}
