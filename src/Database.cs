/*
 * Keeps the whole application state of a school bell system (users, schedule profiles, alarms,
 * audio files, playlists, holidays, special alerts and an audit log) in one AppConfig held in
 * memory and mirrored to config.json under a data directory. Initialize must run first: it
 * resolves the directories, synthesises four default WAV files when they are missing, then loads,
 * repairs or regenerates the configuration. Every public method takes the shared _dbLock, reads or
 * changes the in-memory AppConfig, and after any change calls SaveInternal, which rewrites the
 * whole file. Audio files live beside config.json in an audio subdirectory, and only their bare
 * file names are stored in the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TimbreEscolar {
    /// <summary>
    /// Static store with no instances; all state sits in the static fields below and is shared by
    /// every caller in the process.
    /// </summary>
    public static class Database {
        /// <summary>
        /// Single lock that serialises every read and write of _config and every call to
        /// SaveInternal, so concurrent requests see whole updates.
        /// </summary>
        private static readonly object _dbLock = new object();
        private static string _dataDir;
        private static string _audioDir;
        /// <summary>
        /// Full path of config.json; SaveInternal writes a sibling ".tmp" file next to it before
        /// replacing it.
        /// </summary>
        private static string _configPath;
        /// <summary>
        /// In-memory configuration; it stays null until Initialize has run, so any other public
        /// method called earlier will fail on it.
        /// </summary>
        private static AppConfig _config;

        /// <summary>
        /// Absolute path, because Initialize passes the given directory through Path.GetFullPath.
        /// </summary>
        public static string DataDir { get { return _dataDir; } }
        public static string AudioDir { get { return _audioDir; } }

        /// <summary>
        /// Builds the directories and loads the configuration; defaultPort is used only when a
        /// fresh config is created or the stored port is not positive.
        /// </summary>
        public static void Initialize(string dataDir, int defaultPort = 8080) {
            lock (_dbLock) {
                _dataDir = Path.GetFullPath(dataDir);
                _audioDir = Path.Combine(_dataDir, "audio");
                _configPath = Path.Combine(_dataDir, "config.json");

                // Creates the data directory before the audio subdirectory inside it, and both
                // before any WAV file or config file is written.
                if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
                if (!Directory.Exists(_audioDir)) Directory.CreateDirectory(_audioDir);

                // Runs before CreateDefaultConfig, because AddDefaultAudioEntry reads the size of
                // each generated file; if a file were still missing its entry would record 0
                // bytes.
                EnsureDefaultWavFiles();

                // Three outcomes: a readable file is loaded and repaired, a file that parses to
                // null or throws is replaced by defaults, and a missing file is created from
                // defaults.
                if (File.Exists(_configPath)) {
                    try {
                        string json = File.ReadAllText(_configPath, Encoding.UTF8);
                        var serializer = CreateSerializer();
                        _config = serializer.Deserialize<AppConfig>(json);
                        // A JSON body of "null" deserialises to null without an exception, so it
                        // is handled here the same way as a parse error.
                        if (_config == null) {
                            _config = CreateDefaultConfig(defaultPort);
                            SaveInternal();
                        } else {
                            // A parsed file can still lack lists or hold odd values;
                            // EnsureConfigIntegrity fills those in, but the repaired config is not
                            // written back until the next save.
                            EnsureConfigIntegrity(defaultPort);
                        }
                    } catch (Exception ex) {
                        // Any read or parse failure discards the existing file contents: the
                        // defaults are saved over them.
                        Console.WriteLine("[DB] Error leyendo config.json, regenerando por defecto: " + ex.Message);
                        _config = CreateDefaultConfig(defaultPort);
                        SaveInternal();
                    }
                } else {
                    _config = CreateDefaultConfig(defaultPort);
                    SaveInternal();
                }
            }
        }

        /// <summary>
        /// One factory keeps every read, write, export and import on the same size limit.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer() {
            // Raises the length limit to 50 * 1024 * 1024 = 52,428,800 characters so that large
            // configs and backups still serialise and parse.
            return new JavaScriptSerializer { MaxJsonLength = 50 * 1024 * 1024 };
        }

        // --- GENERACIÓN DE ARCHIVOS WAV POR DEFECTO ---

        private static void EnsureDefaultWavFiles() {
            // Each default sound is generated only when its file is absent, so an existing file
            // with the same name is kept as it is.
            string bellPath = Path.Combine(_audioDir, "timbre_clasico.wav");
            if (!File.Exists(bellPath)) GenerateWavBell(bellPath, 10);

            string melody1Path = Path.Combine(_audioDir, "melodia_recreo_1.wav");
            if (!File.Exists(melody1Path)) GenerateWavMelody1(melody1Path, 12);

            string melody2Path = Path.Combine(_audioDir, "melodia_recreo_2.wav");
            if (!File.Exists(melody2Path)) GenerateWavMelody2(melody2Path, 12);

            string sirenPath = Path.Combine(_audioDir, "sirena_emergencia.wav");
            if (!File.Exists(sirenPath)) GenerateWavSiren(sirenPath, 10);
        }

        /// <summary>
        /// Writes a 44-byte canonical RIFF/WAVE header for mono 16-bit PCM followed by the samples
        /// in little-endian order, as BinaryWriter always writes.
        /// </summary>
        private static void WritePcmWav(string path, short[] samples, int sampleRate) {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                using (BinaryWriter writer = new BinaryWriter(fs)) {
                    // At 22050 Hz this gives 44,100 bytes per second.
                    int byteRate = sampleRate * 2; // 1 canal * 2 bytes_bits
                    int dataLength = samples.Length * 2;
                    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                    // RIFF chunk size counts everything after this field: 4 bytes for "WAVE", 24
                    // for the fmt chunk and 8 for the data header, i.e. 36, plus the sample bytes.
                    // For 10 s at 22050 Hz that is 220,500 samples, so 441,000 + 36.
                    writer.Write(36 + dataLength);
                    writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                    writer.Write(Encoding.ASCII.GetBytes("fmt "));
                    writer.Write(16); // Tamaño subblock fmt
                    writer.Write((short)1); // PCM
                    writer.Write((short)1); // Mono
                    writer.Write(sampleRate);
                    writer.Write(byteRate);
                    // Block align is channels times bytes per sample, 1 × 2.
                    writer.Write((short)2); // Bloque align mono 16bit
                    writer.Write((short)16); // 16 bits por muestra
                    writer.Write(Encoding.ASCII.GetBytes("data"));
                    writer.Write(dataLength);
                    // Each short becomes two bytes, which matches the dataLength written above.
                    for (int i = 0; i < samples.Length; i++) {
                        writer.Write(samples[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Bell tone: five notes of two seconds each, each built from a fundamental plus its second
        /// and third harmonics and fading exponentially from the start of the note.
        /// </summary>
        private static void GenerateWavBell(string path, int durationSec) {
            int sampleRate = 22050;
            // 22050 samples per second, so 10 s gives 220,500 samples.
            int numSamples = sampleRate * durationSec;
            short[] samples = new short[numSamples];
            double[] notes = new double[] { 659.25, 523.25, 659.25, 523.25, 783.99 }; // Mi5, Do5, Mi5, Do5, Sol5
            for (int i = 0; i < numSamples; i++) {
                double t = (double)i / sampleRate;
                // The note changes every 2 s and is capped at the last index, so any time from 8 s
                // onward stays on the fifth note; with durationSec = 10 that note lasts exactly 2
                // s.
                int noteIdx = Math.Min((int)(t / 2.0), notes.Length - 1);
                // Time since the current note began, used for the decay; at t = 5.3 s, noteIdx = 2
                // and localT = 1.3 s.
                double localT = t - (noteIdx * 2.0);
                double freq = notes[noteIdx];
                // Envelope restarts at 1 on each note; at localT = 1.3 s it is e^-1.82 ≈ 0.16.
                double decay = Math.Exp(-localT * 1.4);
                // Weights 0.6 + 0.25 + 0.15 add up to 1, so |val| ≤ 1 and the scaled sample stays
                // within ±24000, inside the short range.
                double val = 0.6 * Math.Sin(2.0 * Math.PI * freq * t) 
                           + 0.25 * Math.Sin(2.0 * Math.PI * (freq * 2) * t)
                           + 0.15 * Math.Sin(2.0 * Math.PI * (freq * 3) * t);
                // The cast truncates toward zero; the 24000 scale leaves headroom below 32767.
                samples[i] = (short)(val * decay * 24000);
            }
            WritePcmWav(path, samples, sampleRate);
        }

        /// <summary>
        /// Melody of 16 notes spread evenly over the whole duration, each with a sub-octave partial
        /// and its own decay.
        /// </summary>
        private static void GenerateWavMelody1(string path, int durationSec) {
            int sampleRate = 22050;
            int numSamples = sampleRate * durationSec;
            short[] samples = new short[numSamples];
            double[] pattern = new double[] { 523.25, 659.25, 783.99, 1046.5, 880.0, 783.99, 659.25, 587.33, 523.25, 659.25, 783.99, 659.25, 587.33, 659.25, 523.25, 523.25 };
            // With 12 s and 16 notes each note lasts 0.75 s.
            double noteDuration = (double)durationSec / pattern.Length;
            for (int i = 0; i < numSamples; i++) {
                double t = (double)i / sampleRate;
                // At t = 1.0 s, 1.0 / 0.75 = 1.33, so noteIdx = 1 and localT = 0.25 s; the modulo
                // keeps the index in range even if rounding at the very end gives 16.
                int noteIdx = (int)(t / noteDuration) % pattern.Length;
                double localT = t % noteDuration;
                double freq = pattern[noteIdx];
                double decay = Math.Exp(-localT * 2.2);
                // Weights 0.7 + 0.3 = 1 keep |val| ≤ 1, so samples stay within ±22000.
                double val = 0.7 * Math.Sin(2.0 * Math.PI * freq * t) + 0.3 * Math.Sin(2.0 * Math.PI * (freq * 0.5) * t);
                samples[i] = (short)(val * decay * 22000);
            }
            WritePcmWav(path, samples, sampleRate);
        }

        /// <summary>
        /// Same structure as GenerateWavMelody1 with another 16-note pattern, a slightly slower
        /// decay and a partial at 1.5 times the note frequency.
        /// </summary>
        private static void GenerateWavMelody2(string path, int durationSec) {
            int sampleRate = 22050;
            int numSamples = sampleRate * durationSec;
            short[] samples = new short[numSamples];
            double[] pattern = new double[] { 392.00, 440.00, 493.88, 587.33, 659.25, 587.33, 493.88, 440.00, 392.00, 493.88, 587.33, 783.99, 659.25, 587.33, 493.88, 392.00 };
            // 12 s / 16 notes = 0.75 s per note, as in the first melody.
            double noteDuration = (double)durationSec / pattern.Length;
            for (int i = 0; i < numSamples; i++) {
                double t = (double)i / sampleRate;
                int noteIdx = (int)(t / noteDuration) % pattern.Length;
                double localT = t % noteDuration;
                double freq = pattern[noteIdx];
                double decay = Math.Exp(-localT * 2.0);
                // Weights 0.65 + 0.35 = 1, so samples stay within ±22000.
                double val = 0.65 * Math.Sin(2.0 * Math.PI * freq * t) + 0.35 * Math.Sin(2.0 * Math.PI * (freq * 1.5) * t);
                samples[i] = (short)(val * decay * 22000);
            }
            WritePcmWav(path, samples, sampleRate);
        }

        /// <summary>
        /// Siren whose pitch sweeps continuously; unlike the other generators there is no note
        /// table and no decay.
        /// </summary>
        private static void GenerateWavSiren(string path, int durationSec) {
            int sampleRate = 22050;
            int numSamples = sampleRate * durationSec;
            short[] samples = new short[numSamples];
            // Running phase accumulator; adding the instantaneous frequency each sample keeps the
            // waveform continuous while the pitch changes, which sin(2π·freq·t) with a varying
            // freq would not.
            double phase = 0;
            for (int i = 0; i < numSamples; i++) {
                double t = (double)i / sampleRate;
                // Frecuencia oscila senoidalmente de 350Hz a 950Hz con 1,2 barridos por segundo
                double freq = 650.0 + 300.0 * Math.Sin(2.0 * Math.PI * 1.2 * t);
                // Each step adds 2π·freq/22050 radians; at the 650 Hz centre that is about 0.185
                // rad per sample.
                phase += 2.0 * Math.PI * freq / sampleRate;
                double val = Math.Sin(phase);
                samples[i] = (short)(val * 24000);
            }
            WritePcmWav(path, samples, sampleRate);
        }

        // --- CONFIGURACIÓN POR DEFECTO ---

        private static AppConfig CreateDefaultConfig(int defaultPort) {
            // Builds a complete starting configuration in memory only; callers save it. All
            // records share one timestamp string taken once.
            AppConfig cfg = new AppConfig();
            cfg.systemEnabled = true;
            cfg.activeProfileId = "normal";
            cfg.port = defaultPort;

            // Local time in sortable ISO-like form without zone, reused for every createdAt and
            // uploadedAt below.
            string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            // 1. Usuarios por defecto
            // Contraseña: Admin123!
            string adminHash, adminSalt;
            // Only the salted hash and salt produced by Security.HashPassword are stored; the
            // plain text never enters the config.
            Security.HashPassword("Admin123!", out adminHash, out adminSalt);
            cfg.users.Add(new User {
                id = "usr_admin",
                username = "admin",
                displayName = "Administrador del Centro",
                role = "admin",
                passwordHash = adminHash,
                passwordSalt = adminSalt,
                createdAt = now
            });

            // Contraseña: Gestor123!
            string gestorHash, gestorSalt;
            Security.HashPassword("Gestor123!", out gestorHash, out gestorSalt);
            cfg.users.Add(new User {
                id = "usr_gestor",
                username = "gestor",
                displayName = "Gestor Musical",
                role = "gestor",
                passwordHash = gestorHash,
                passwordSalt = gestorSalt,
                createdAt = now
            });

            // 2. Archivos de audio por defecto
            AddDefaultAudioEntry(cfg, "audio_timbre_clasico", "timbre_clasico.wav", "Timbre Escolar Clásico.wav", now);
            // Ids here are what the default playlist, alarms and special alerts refer to, so
            // renaming one means updating those references too.
            AddDefaultAudioEntry(cfg, "audio_recreo_1", "melodia_recreo_1.wav", "Melodía Recreo 1 (Alegre).wav", now);
            AddDefaultAudioEntry(cfg, "audio_recreo_2", "melodia_recreo_2.wav", "Melodía Recreo 2 (Soleada).wav", now);
            AddDefaultAudioEntry(cfg, "audio_sirena", "sirena_emergencia.wav", "Sirena de Emergencia.wav", now);

            // 3. Playlist por defecto
            cfg.playlists.Add(new Playlist {
                id = "pl_recreo",
                name = "Música de Recreo",
                trackIds = new List<string> { "audio_recreo_1", "audio_recreo_2" },
                shuffle = true
            });

            // 4. Perfiles por defecto
            cfg.profiles.Add(new ScheduleProfile { id = "normal", name = "Horario Lectivo Normal", description = "Jornada escolar habitual con recreo musical a las 11:00" });
            cfg.profiles.Add(new ScheduleProfile { id = "reducida", name = "Jornada Intensiva (Junio/Sept)", description = "Horario continuo reducido de mañana" });
            cfg.profiles.Add(new ScheduleProfile { id = "examenes", name = "Horario de Exámenes", description = "Toques cortos para inicio y fin de pruebas de evaluación" });

            // 5. Timbres por defecto para perfil "normal"
            List<int> defaultDays = new List<int> { 1, 2, 3, 4, 5 };
            // Each default alarm gets its own copy of defaultDays, so editing one alarm's days
            // list cannot change another's. Days 1 to 5 are the weekday numbers stored for every
            // default alarm.
            cfg.alarms.Add(new Alarm {
                id = "alm_entrada", profileId = "normal", name = "Entrada al Centro", time = "09:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 15, startOffsetSeconds = 0, volume = 100, fadeInOut = true
            });
            cfg.alarms.Add(new Alarm {
                id = "alm_cambio_1", profileId = "normal", name = "Cambio de Clase (2ª Hora)", time = "10:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 10, startOffsetSeconds = 0, volume = 95, fadeInOut = true
            });
            cfg.alarms.Add(new Alarm {
                id = "alm_inicio_recreo", profileId = "normal", name = "Inicio Recreo", time = "11:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "playlist", audioId = "", playlistId = "pl_recreo", durationMode = "until_next", durationSeconds = 30 * 60, startOffsetSeconds = 0, volume = 85, fadeInOut = true
            });
            cfg.alarms.Add(new Alarm {
                id = "alm_fin_recreo", profileId = "normal", name = "Fin Recreo / Entrada a Clase", time = "11:30:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 20, startOffsetSeconds = 0, volume = 100, fadeInOut = true
            });
            cfg.alarms.Add(new Alarm {
                id = "alm_salida", profileId = "normal", name = "Salida del Centro", time = "14:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 20, startOffsetSeconds = 0, volume = 100, fadeInOut = true
            });

            // 6. Timbres para perfil "reducida"
            cfg.alarms.Add(new Alarm {
                id = "alm_red_entrada", profileId = "reducida", name = "Entrada Jornada Intensiva", time = "09:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 15, startOffsetSeconds = 0, volume = 100, fadeInOut = true
            });
            cfg.alarms.Add(new Alarm {
                id = "alm_red_salida", profileId = "reducida", name = "Salida Jornada Intensiva", time = "13:00:00", days = new List<int>(defaultDays),
                enabled = true, type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationMode = "fixed", durationSeconds = 20, startOffsetSeconds = 0, volume = 100, fadeInOut = true
            });

            // 7. Alertas Especiales / Simulacros por defecto
            cfg.specialAlerts.Add(new SpecialAlert { id = "evacuacion", name = "Simulacro / Evacuación", type = "single", audioId = "audio_sirena", playlistId = "", durationSeconds = 60, volume = 100 });
            cfg.specialAlerts.Add(new SpecialAlert { id = "lluvia", name = "Recreo en Interior por Lluvia", type = "single", audioId = "audio_recreo_1", playlistId = "pl_recreo", durationSeconds = 120, volume = 90 });
            cfg.specialAlerts.Add(new SpecialAlert { id = "confinamiento", name = "Aviso de Confinamiento", type = "single", audioId = "audio_timbre_clasico", playlistId = "", durationSeconds = 45, volume = 100 });

            // 8. Log de inicio
            cfg.logs.Add(new AuditLog {
                id = Guid.NewGuid().ToString("N").Substring(0, 10),
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                username = "system",
                role = "system",
                action = "INIT",
                details = "Base de datos y sonidos por defecto inicializados correctamente.",
                ip = "127.0.0.1"
            });

            // Only the first log entry is appended with Add; later entries are inserted at index
            // 0, so the log stays newest first.
            return cfg;
        }

        /// <summary>
        /// Records a generated sound in the config; a missing file is listed with size 0 instead of
        /// throwing.
        /// </summary>
        private static void AddDefaultAudioEntry(AppConfig cfg, string id, string fileName, string originalName, string nowIso) {
            string fullPath = Path.Combine(_audioDir, fileName);
            // FileInfo is read only when the file exists, so a missing file does not raise an
            // exception.
            long size = File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0;
            cfg.audioFiles.Add(new AudioFile {
                id = id,
                fileName = fileName,
                originalName = originalName,
                sizeBytes = size,
                uploadedBy = "system",
                uploadedAt = nowIso
            });
        }

        /// <summary>
        /// Repairs a config loaded from disk or from a backup: every null list becomes empty, a
        /// non-positive port becomes defaultPort and an empty active profile becomes "normal". Null
        /// entries inside the lists are not removed.
        /// </summary>
        private static void EnsureConfigIntegrity(int defaultPort) {
            if (_config.users == null) _config.users = new List<User>();
            if (_config.profiles == null) _config.profiles = new List<ScheduleProfile>();
            if (_config.alarms == null) _config.alarms = new List<Alarm>();
            if (_config.audioFiles == null) _config.audioFiles = new List<AudioFile>();
            if (_config.playlists == null) _config.playlists = new List<Playlist>();
            if (_config.holidays == null) _config.holidays = new List<Holiday>();
            if (_config.specialAlerts == null) _config.specialAlerts = new List<SpecialAlert>();
            if (_config.logs == null) _config.logs = new List<AuditLog>();
            // Example: a stored port of 0 or -1 is replaced by the fallback, while any positive
            // value is kept unchanged.
            if (_config.port <= 0) _config.port = defaultPort;
            if (string.IsNullOrEmpty(_config.activeProfileId)) _config.activeProfileId = "normal";

            // Proteger contra rutas absolutas o relativas inyectadas en cadenas de audio antiguos
            foreach (var a in _config.audioFiles) {
                // Path.GetFileName keeps only the last segment, so "../../x.wav" or an absolute
                // path becomes "x.wav" and later Path.Combine with _audioDir stays inside the
                // audio directory.
                if (a != null && !string.IsNullOrEmpty(a.fileName)) {
                    a.fileName = Path.GetFileName(a.fileName);
                }
            }
        }

        /// <summary>
        /// Writes the whole config; every caller holds _dbLock, which this method does not take
        /// itself, so new callers must lock first.
        /// </summary>
        private static void SaveInternal() {
            var serializer = CreateSerializer();
            string json = serializer.Serialize(_config);
            // The full JSON is written to a temporary file first, so a failure while writing
            // leaves the previous config.json in place.
            string tmpPath = _configPath + ".tmp";
            File.WriteAllText(tmpPath, json, Encoding.UTF8);
            // File.Move does not overwrite an existing target here, so the old file has to be
            // deleted before the rename.
            if (File.Exists(_configPath)) File.Delete(_configPath);
            File.Move(tmpPath, _configPath);
        }

        /// <summary>
        /// Null username, role or ip are stored as "anonymous", "-" and "unknown"; action and
        /// details are stored as given.
        /// </summary>
        public static void AddAuditLog(string username, string role, string action, string details, string ip) {
            lock (_dbLock) {
                // Inserting at index 0 keeps the log newest first, which GetRecentLogs and the
                // trim below rely on.
                _config.logs.Insert(0, new AuditLog {
                    id = Guid.NewGuid().ToString("N").Substring(0, 10),
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    username = username ?? "anonymous",
                    role = role ?? "-",
                    action = action,
                    details = details,
                    ip = ip ?? "unknown"
                });
                // Caps the log at 500 entries by dropping the oldest ones at the end; with 503
                // entries, RemoveRange(500, 3) removes the last three.
                if (_config.logs.Count > 500) {
                    _config.logs.RemoveRange(500, _config.logs.Count - 500);
                }
                SaveInternal();
            }
        }

        /// <summary>
        /// Turns user input into zero-padded "HH:mm:ss", clamping each part into range. Because
        /// every stored time has this form, ordinal string ordering of times matches clock order.
        /// </summary>
        public static string NormalizeTime(string rawTime) {
            // Null, empty or blank input falls back to "09:00:00", as does any input that cannot
            // be parsed.
            if (string.IsNullOrWhiteSpace(rawTime)) return "09:00:00";
            string t = rawTime.Trim();
            // Examples: "7:5" gives "07:05:00", "25:70" is clamped to "23:59:00", "abc" gives one
            // part and falls through to the default.
            string[] parts = t.Split(':');
            // Two parts are read as hours and minutes, with seconds set to 00.
            if (parts.Length == 2) {
                int h, m;
                if (int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m)) {
                    // Negative values clamp to 0, so "-3:10" gives "00:10:00".
                    h = Math.Max(0, Math.Min(23, h));
                    m = Math.Max(0, Math.Min(59, m));
                    return string.Format("{0:D2}:{1:D2}:00", h, m);
                }
            } else if (parts.Length >= 3) {
                // Three or more parts use only the first three; "8:30:15:99" gives "08:30:15".
                int h, m, s;
                if (int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m) && int.TryParse(parts[2], out s)) {
                    h = Math.Max(0, Math.Min(23, h));
                    m = Math.Max(0, Math.Min(59, m));
                    s = Math.Max(0, Math.Min(59, s));
                    return string.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);
                }
            }
            // Reached when a part is not an integer or there is only one part.
            return "09:00:00";
        }

        /// <summary>
        /// Sets the admin account's name, display name and password; blank username or password
        /// makes it return without changing anything.
        /// </summary>
        public static void ConfigureInitialAdmin(string username, string password, string displayName = null) {
            // The check runs before the lock, so invalid input never blocks other callers.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return;
            string cleanUser = username.Trim();
            // Blank display names fall back to a fixed default title.
            string cleanDisplay = string.IsNullOrWhiteSpace(displayName) ? "Administrador ColeTimbre" : displayName.Trim();

            // Hashing happens inside the lock, so this and the lookup below form one update.
            lock (_dbLock) {
                string adminHash, adminSalt;
                Security.HashPassword(password, out adminHash, out adminSalt);

                // Picks the account to overwrite in order of preference: the "usr_admin" id, then
                // a user named "admin", then any user with role admin. If none match, a new one is
                // created below.
                User targetAdmin = _config.users.FirstOrDefault(u => u.id == "usr_admin")
                    ?? _config.users.FirstOrDefault(u => string.Equals(u.username, "admin", StringComparison.OrdinalIgnoreCase))
                    ?? _config.users.FirstOrDefault(u => string.Equals(u.role, "admin", StringComparison.OrdinalIgnoreCase));

                // Eliminar cualquier otro usuario que ocupe exactamente este nombre de usuario para evitar colisiones
                _config.users.RemoveAll(u => u != targetAdmin && string.Equals(u.username, cleanUser, StringComparison.OrdinalIgnoreCase));

                // Updates the chosen account in place, keeping its id and createdAt and forcing
                // the role back to admin.
                if (targetAdmin != null) {
                    targetAdmin.username = cleanUser;
                    targetAdmin.displayName = cleanDisplay;
                    targetAdmin.role = "admin";
                    targetAdmin.passwordHash = adminHash;
                    targetAdmin.passwordSalt = adminSalt;
                } else {
                    // Inserted at the front with the fixed "usr_admin" id, so later calls find it
                    // through the first lookup above.
                    _config.users.Insert(0, new User {
                        id = "usr_admin",
                        username = cleanUser,
                        displayName = cleanDisplay,
                        role = "admin",
                        passwordHash = adminHash,
                        passwordSalt = adminSalt,
                        createdAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                    });
                }
                // Logged directly rather than through AddAuditLog, because that method would take
                // the lock again and save a second time; here a single SaveInternal stores both
                // the user and the log entry.
                _config.logs.Insert(0, new AuditLog {
                    id = Guid.NewGuid().ToString("N").Substring(0, 10),
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    username = cleanUser,
                    role = "admin",
                    action = "INSTALL_ADMIN",
                    details = "Cuenta de administrador inicial configurada durante la instalación: " + cleanUser,
                    ip = "127.0.0.1"
                });
                SaveInternal();
            }
        }

        // --- GESTIÓN DE USUARIOS ---

        public static User GetUserByUsername(string username) {
            // Matching trims the argument and ignores case, the same rule CreateUser uses to
            // reject duplicates, so at most one user can match.
            if (string.IsNullOrEmpty(username)) return null;
            lock (_dbLock) {
                // Returns the stored User instance from the list, not a copy.
                return _config.users.FirstOrDefault(u => string.Equals(u.username, username.Trim(), StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Id comparison is exact and case-sensitive, unlike the username lookup.
        /// </summary>
        public static User GetUserById(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_dbLock) {
                return _config.users.FirstOrDefault(u => u.id == id);
            }
        }

        /// <summary>
        /// Projects each user through ToDto into a new list built under the lock.
        /// </summary>
        public static List<UserDto> GetUsersDto() {
            lock (_dbLock) {
                return _config.users.Select(u => u.ToDto()).ToList();
            }
        }

        /// <summary>
        /// Returns the new user, or null with a Spanish message in error when input is blank or the
        /// name is taken; error is "" on success.
        /// </summary>
        public static User CreateUser(string username, string displayName, string role, string password, out string error) {
            error = "";
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) {
                error = "El usuario y la contraseña son obligatorios.";
                return null;
            }
            username = username.Trim();
            // Any role other than exactly "admin", including null or "Admin", is stored as
            // "gestor".
            role = role == "admin" ? "admin" : "gestor";

            lock (_dbLock) {
                // Duplicate names are detected case-insensitively, so "Admin" collides with
                // "admin".
                if (_config.users.Any(u => string.Equals(u.username, username, StringComparison.OrdinalIgnoreCase))) {
                    error = "El nombre de usuario ya existe.";
                    return null;
                }
                string hash, salt;
                Security.HashPassword(password, out hash, out salt);
                // Ids are "usr_" plus the first 8 hex characters of a new GUID; an empty or blank
                // display name falls back to the username.
                var user = new User {
                    id = "usr_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    username = username,
                    displayName = string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim(),
                    role = role,
                    passwordHash = hash,
                    passwordSalt = salt,
                    createdAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                };
                _config.users.Add(user);
                SaveInternal();
                return user;
            }
        }

        /// <summary>
        /// Applies only the fields that are given: blank role, displayName or newPassword leave the
        /// current values. It returns null with an error message when the id is unknown or the
        /// change would remove the last admin.
        /// </summary>
        public static User UpdateUser(string id, string displayName, string role, string newPassword, out string error) {
            error = "";
            lock (_dbLock) {
                var user = _config.users.FirstOrDefault(u => u.id == id);
                if (user == null) {
                    error = "Usuario no encontrado.";
                    return null;
                }
                // Only a role that differs from the current one is processed, so sending the same
                // role skips the admin-count check.
                if (!string.IsNullOrWhiteSpace(role) && role != user.role) {
                    // Demoting an admin is refused when at most one admin exists, which keeps at
                    // least one admin account.
                    if (user.role == "admin" && role != "admin") {
                        int adminCount = _config.users.Count(u => u.role == "admin");
                        if (adminCount <= 1) {
                            error = "No se puede quitar el rol de administrador al único administrador del sistema.";
                            return null;
                        }
                    }
                    // Unknown role strings become "gestor"; for an admin with another admin
                    // present, a role of "x" demotes them to gestor.
                    user.role = role == "admin" ? "admin" : "gestor";
                }
                // Display names are trimmed; a blank value keeps the current one.
                if (!string.IsNullOrWhiteSpace(displayName)) {
                    user.displayName = displayName.Trim();
                }
                // A new salt and hash replace the old pair only when a password is supplied.
                if (!string.IsNullOrWhiteSpace(newPassword)) {
                    string hash, salt;
                    Security.HashPassword(newPassword, out hash, out salt);
                    user.passwordHash = hash;
                    user.passwordSalt = salt;
                }
                SaveInternal();
                return user;
            }
        }

        /// <summary>
        /// Removes a user by id, refusing to remove the only admin, and returns false with a
        /// message when it cannot.
        /// </summary>
        public static bool DeleteUser(string id, out string error) {
            error = "";
            lock (_dbLock) {
                var user = _config.users.FirstOrDefault(u => u.id == id);
                if (user == null) {
                    error = "Usuario no encontrado.";
                    return false;
                }
                // Non-admin users skip the count, so they can always be deleted.
                if (user.role == "admin") {
                    int adminCount = _config.users.Count(u => u.role == "admin");
                    if (adminCount <= 1) {
                        error = "No se puede eliminar al último administrador del sistema.";
                        return false;
                    }
                }
                // The config is saved before the user's sessions are invalidated.
                _config.users.Remove(user);
                SaveInternal();
                // Runs while _dbLock is still held, so anything Security does here takes place
                // inside that lock.
                Security.InvalidateSessionsForUser(id);
                return true;
            }
        }

        // --- GESTIÓN DE PERFILES Y ALARMAS ---

        public static Dictionary<string, object> GetPublicDataPayload() {
            // Builds a payload of new lists, so callers can enumerate it after the lock is
            // released; the alarm and holiday objects inside are still the stored instances.
            lock (_dbLock) {
                return new Dictionary<string, object> {
                    { "systemEnabled", _config.systemEnabled },
                    { "activeProfileId", _config.activeProfileId },
                    { "profiles", _config.profiles.ToList() },
                    { "alarms", _config.alarms.OrderBy(a => a.time).ToList() },
                    { "audioFiles", _config.audioFiles.ToList() },
                    { "playlists", _config.playlists.ToList() },
                    { "holidays", _config.holidays.OrderBy(h => h.startDate).ToList() },
                    { "specialAlerts", _config.specialAlerts.ToList() }
                };
            }
        }

        /// <summary>
        /// Reads every status value under one lock, so all out values come from the same state of
        /// the config.
        /// </summary>
        public static void GetStatusSnapshot(out bool systemEnabled, out string activeProfileId, out string activeProfileName, out bool isHolidayToday, out string holidayName, out List<Alarm> activeProfileAlarms) {
            lock (_dbLock) {
                systemEnabled = _config.systemEnabled;
                activeProfileId = _config.activeProfileId;
                var ap = _config.profiles.FirstOrDefault(p => p.id == _config.activeProfileId);
                // If the active profile id matches no profile, the id itself is reported as its
                // name.
                activeProfileName = ap != null ? ap.name : _config.activeProfileId;
                string todayStr = DateTime.Now.ToString("yyyy-MM-dd");
                // Holidays are stored as "yyyy-MM-dd" strings, and ordinal comparison of
                // zero-padded dates follows calendar order; a day is a holiday when it lies
                // between start and end inclusive, and the first match in list order supplies the
                // name.
                var holiday = _config.holidays.FirstOrDefault(h => string.Compare(todayStr, h.startDate, StringComparison.Ordinal) >= 0 && string.Compare(todayStr, h.endDate, StringComparison.Ordinal) <= 0);
                isHolidayToday = (holiday != null);
                holidayName = holiday != null ? holiday.name : "";
                // Only alarms of the active profile, ordered by their normalised "HH:mm:ss" time.
                activeProfileAlarms = _config.alarms.Where(a => a.profileId == _config.activeProfileId).OrderBy(a => a.time).ToList();
            }
        }

        /// <summary>
        /// Returns null for an unknown id; the Alarm returned is the stored instance.
        /// </summary>
        public static Alarm GetAlarmById(string id) {
            lock (_dbLock) {
                return _config.alarms.FirstOrDefault(a => a.id == id);
            }
        }

        /// <summary>
        /// Builds a fresh alarm from input, normalising every field rather than storing the input
        /// object itself.
        /// </summary>
        public static Alarm CreateAlarm(Alarm input) {
            lock (_dbLock) {
                // Defaults applied below: empty profile uses the active profile, days [5,1,5]
                // become [1,5] and an empty list becomes Monday to Friday, a non-positive duration
                // becomes 15, and volume 0 becomes 100 while 5 rises to 10 and 150 falls to 100.
                var newAlarm = new Alarm {
                    id = "alm_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    profileId = string.IsNullOrWhiteSpace(input.profileId) ? _config.activeProfileId : input.profileId,
                    name = string.IsNullOrWhiteSpace(input.name) ? "Timbre" : input.name.Trim(),
                    time = NormalizeTime(input.time),
                    days = input.days != null && input.days.Count > 0 ? input.days.Distinct().OrderBy(d => d).ToList() : new List<int> { 1, 2, 3, 4, 5 },
                    enabled = input.enabled,
                    type = (input.type == "playlist") ? "playlist" : "single",
                    audioId = input.audioId ?? "",
                    playlistId = input.playlistId ?? "",
                    durationMode = (input.durationMode == "until_next") ? "until_next" : "fixed",
                    durationSeconds = Math.Max(1, input.durationSeconds > 0 ? input.durationSeconds : 15),
                    startOffsetSeconds = Math.Max(0, input.startOffsetSeconds),
                    volume = Math.Max(10, Math.Min(100, input.volume > 0 ? input.volume : 100)),
                    fadeInOut = input.fadeInOut
                };
                // The id is "alm_" plus 8 hex characters of a new GUID, assigned here and never
                // taken from the input.
                _config.alarms.Add(newAlarm);
                SaveInternal();
                return newAlarm;
            }
        }

        /// <summary>
        /// Updates an existing alarm from input; returns null with a message when the id is
        /// unknown.
        /// </summary>
        public static Alarm UpdateAlarmFull(string id, Alarm input, out string error) {
            error = "";
            lock (_dbLock) {
                var a = _config.alarms.FirstOrDefault(x => x.id == id);
                if (a == null) {
                    error = "Timbre no encontrado.";
                    return null;
                }
                // Blank strings leave profileId, name, time, type and durationMode unchanged, and
                // non-positive numbers leave duration and volume unchanged.
                if (!string.IsNullOrWhiteSpace(input.profileId)) a.profileId = input.profileId;
                if (!string.IsNullOrWhiteSpace(input.name)) a.name = input.name.Trim();
                if (!string.IsNullOrWhiteSpace(input.time)) a.time = NormalizeTime(input.time);
                if (input.days != null) a.days = input.days.Distinct().OrderBy(d => d).ToList();
                // These fields are always overwritten: enabled, audioId, playlistId,
                // startOffsetSeconds and fadeInOut. A caller that omits them sets false, "" or 0,
                // so full updates must send the current values.
                a.enabled = input.enabled;
                if (!string.IsNullOrWhiteSpace(input.type)) a.type = (input.type == "playlist") ? "playlist" : "single";
                a.audioId = input.audioId ?? "";
                a.playlistId = input.playlistId ?? "";
                if (!string.IsNullOrWhiteSpace(input.durationMode)) a.durationMode = (input.durationMode == "until_next") ? "until_next" : "fixed";
                // Input of 0 keeps the stored duration; any positive value replaces it.
                if (input.durationSeconds > 0) a.durationSeconds = Math.Max(1, input.durationSeconds);
                a.startOffsetSeconds = Math.Max(0, input.startOffsetSeconds);
                // Same clamp as CreateAlarm: positive volumes go into 10..100, while 0 or less
                // keeps the stored value.
                if (input.volume > 0) a.volume = Math.Max(10, Math.Min(100, input.volume));
                a.fadeInOut = input.fadeInOut;
                SaveInternal();
                return a;
            }
        }

        /// <summary>
        /// Changes only the media of an alarm: null arguments keep the current value, while an
        /// empty string clears audioId or playlistId.
        /// </summary>
        public static Alarm UpdateAlarmMediaOnly(string id, string type, string audioId, string playlistId, int? startOffsetSeconds, out string error) {
            error = "";
            lock (_dbLock) {
                var a = _config.alarms.FirstOrDefault(x => x.id == id);
                if (a == null) {
                    error = "Timbre no encontrado.";
                    return null;
                }
                // A type other than "playlist" is stored as "single"; a blank type keeps the
                // current one.
                if (!string.IsNullOrWhiteSpace(type)) a.type = (type == "playlist") ? "playlist" : "single";
                if (audioId != null) a.audioId = audioId;
                if (playlistId != null) a.playlistId = playlistId;
                if (startOffsetSeconds.HasValue) a.startOffsetSeconds = Math.Max(0, startOffsetSeconds.Value);
                SaveInternal();
                return a;
            }
        }

        public static bool DeleteAlarm(string id) {
            lock (_dbLock) {
                var a = _config.alarms.FirstOrDefault(x => x.id == id);
                if (a == null) return false;
                _config.alarms.Remove(a);
                SaveInternal();
                return true;
            }
        }

        // --- GESTIÓN DE AUDIO ---

        public static AudioFile SaveUploadedAudio(string cleanOriginalName, string safeExtension, byte[] data, string username) {
            // Stores an uploaded file under a generated name; the caller's original name is kept
            // only as metadata and never becomes part of the path.
            lock (_dbLock) {
                // The physical name is the new id plus the extension the caller passes, e.g.
                // "aud_" + 8 hex characters + ".mp3".
                string fileId = "aud_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string physicalName = fileId + safeExtension;
                string physicalPath = Path.Combine(_audioDir, physicalName);

                // The bytes are written before the config entry is added, so a write failure
                // throws before the config changes.
                File.WriteAllBytes(physicalPath, data);

                var audio = new AudioFile {
                    id = fileId,
                    fileName = physicalName,
                    originalName = cleanOriginalName,
                    sizeBytes = data.Length,
                    uploadedBy = username ?? "admin",
                    uploadedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                };
                _config.audioFiles.Add(audio);
                SaveInternal();
                return audio;
            }
        }

        /// <summary>
        /// Returns null for a null or empty id without taking the lock.
        /// </summary>
        public static AudioFile GetAudioById(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_dbLock) {
                return _config.audioFiles.FirstOrDefault(a => a.id == id);
            }
        }

        /// <summary>
        /// Deletes the file on disk first and changes the config only if that succeeds, so a failed
        /// delete leaves the config as it was.
        /// </summary>
        public static bool DeleteAudioFile(string id, out string error) {
            error = "";
            lock (_dbLock) {
                var audio = _config.audioFiles.FirstOrDefault(a => a.id == id);
                if (audio == null) {
                    error = "Archivo de audio no encontrado.";
                    return false;
                }
                // fileName is a bare name after EnsureConfigIntegrity, so this path points into
                // the audio directory.
                string physicalPath = Path.Combine(_audioDir, audio.fileName);
                // A missing file is not an error; only an exception from File.Delete stops the
                // removal.
                try {
                    if (File.Exists(physicalPath)) File.Delete(physicalPath);
                } catch (Exception ex) {
                    error = "No se pudo borrar el archivo físico (puede estar en uso): " + ex.Message;
                    return false;
                }
                // After the entry is gone, every playlist drops all occurrences of this id so no
                // track list points to it.
                _config.audioFiles.Remove(audio);
                // Remover de playlists
                foreach (var pl in _config.playlists) {
                    pl.trackIds.RemoveAll(tid => tid == id);
                }
                SaveInternal();
                return true;
            }
        }

        // --- GESTIÓN DE PLAYLISTS ---

        public static Playlist GetPlaylistById(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_dbLock) {
                return _config.playlists.FirstOrDefault(p => p.id == id);
            }
        }

        /// <summary>
        /// Copies trackIds into a new list, so later changes to the caller's list do not reach the
        /// stored playlist.
        /// </summary>
        public static Playlist CreatePlaylist(string name, List<string> trackIds, bool shuffle) {
            lock (_dbLock) {
                var pl = new Playlist {
                    id = "pl_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    name = string.IsNullOrWhiteSpace(name) ? "Nueva Lista" : name.Trim(),
                    trackIds = trackIds != null ? trackIds.ToList() : new List<string>(),
                    shuffle = shuffle
                };
                _config.playlists.Add(pl);
                SaveInternal();
                return pl;
            }
        }

        /// <summary>
        /// Keeps the name when it is blank and the tracks when trackIds is null, but always sets
        /// shuffle from the argument.
        /// </summary>
        public static Playlist UpdatePlaylist(string id, string name, List<string> trackIds, bool shuffle, out string error) {
            error = "";
            lock (_dbLock) {
                var pl = _config.playlists.FirstOrDefault(p => p.id == id);
                if (pl == null) {
                    error = "Lista de reproducción no encontrada.";
                    return null;
                }
                if (!string.IsNullOrWhiteSpace(name)) pl.name = name.Trim();
                // Stores a copy of the caller's list, not the list itself.
                if (trackIds != null) pl.trackIds = trackIds.ToList();
                pl.shuffle = shuffle;
                SaveInternal();
                return pl;
            }
        }

        /// <summary>
        /// Removes only the playlist itself, returning false when the id is unknown.
        /// </summary>
        public static bool DeletePlaylist(string id) {
            lock (_dbLock) {
                var pl = _config.playlists.FirstOrDefault(p => p.id == id);
                if (pl == null) return false;
                _config.playlists.Remove(pl);
                SaveInternal();
                return true;
            }
        }

        // --- PROGRAMACIÓN SEMANAL / PERFILES ---

        public static void UpdateSystemSettings(string activeProfileId, bool? systemEnabled) {
            // Applies both optional settings and then always saves, even when nothing changed.
            lock (_dbLock) {
                // An id that matches no profile is ignored without an error, so the active profile
                // always names a stored profile when set through here.
                if (!string.IsNullOrWhiteSpace(activeProfileId)) {
                    if (_config.profiles.Any(p => p.id == activeProfileId)) {
                        _config.activeProfileId = activeProfileId;
                    }
                }
                if (systemEnabled.HasValue) {
                    _config.systemEnabled = systemEnabled.Value;
                }
                SaveInternal();
            }
        }

        /// <summary>
        /// Profile ids are "prof_" plus 6 hex characters; a null description is stored as "".
        /// </summary>
        public static ScheduleProfile CreateProfile(string name, string description) {
            lock (_dbLock) {
                var p = new ScheduleProfile {
                    id = "prof_" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    name = string.IsNullOrWhiteSpace(name) ? "Nuevo Perfil" : name.Trim(),
                    description = description ?? ""
                };
                _config.profiles.Add(p);
                SaveInternal();
                return p;
            }
        }

        public static Holiday CreateHoliday(string name, string startDate, string endDate) {
            lock (_dbLock) {
                // A null start date becomes today; a blank end date copies the start date, making
                // a single-day holiday. The dates are stored as given, without format checks.
                var h = new Holiday {
                    id = "hol_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    name = string.IsNullOrWhiteSpace(name) ? "Festivo" : name.Trim(),
                    startDate = startDate ?? DateTime.Now.ToString("yyyy-MM-dd"),
                    endDate = !string.IsNullOrWhiteSpace(endDate) ? endDate : (startDate ?? DateTime.Now.ToString("yyyy-MM-dd"))
                };
                _config.holidays.Add(h);
                SaveInternal();
                return h;
            }
        }

        /// <summary>
        /// Returns false when no holiday has this id, without saving.
        /// </summary>
        public static bool DeleteHoliday(string id) {
            lock (_dbLock) {
                var h = _config.holidays.FirstOrDefault(x => x.id == id);
                if (h == null) return false;
                _config.holidays.Remove(h);
                SaveInternal();
                return true;
            }
        }

        // --- ALERTAS ESPECIALES ---

        public static SpecialAlert GetSpecialAlertById(string id) {
            // Returns null for an unknown id; special alerts have no create or delete method here.
            lock (_dbLock) {
                return _config.specialAlerts.FirstOrDefault(a => a.id == id);
            }
        }

        // --- LOGS & BACKUP ---

        public static List<AuditLog> GetRecentLogs(int count = 200) {
            // Log entries are kept newest first, so this returns the latest count entries; a count
            // of 0 or less gives an empty list.
            lock (_dbLock) {
                return _config.logs.Take(count).ToList();
            }
        }

        /// <summary>
        /// Serialises the full in-memory config, users included, with the same serializer settings
        /// used for config.json.
        /// </summary>
        public static string ExportBackupJson() {
            lock (_dbLock) {
                var serializer = CreateSerializer();
                return serializer.Serialize(_config);
            }
        }

        /// <summary>
        /// Replaces the whole configuration with a backup and returns false with a message if the
        /// JSON is blank, invalid or lacks profiles or alarms.
        /// </summary>
        public static bool ImportBackupJson(string json, out string error) {
            error = "";
            // The blank check runs before the lock, so empty input never blocks other callers.
            if (string.IsNullOrWhiteSpace(json)) {
                error = "El archivo de respaldo está vacío.";
                return false;
            }
            // Parsing happens under the lock, and the current config is replaced only after every
            // check below has passed.
            lock (_dbLock) {
                try {
                    var serializer = CreateSerializer();
                    var importedCfg = serializer.Deserialize<AppConfig>(json);
                    // AppConfig starts with empty lists, so a backup that lacks them is told by its keys.
                    var rawCfg = serializer.DeserializeObject(json) as Dictionary<string, object>;
                    // Both the typed result and the raw keys must show profiles and alarms; a
                    // backup whose top level is not a JSON object fails the raw check.
                    if (importedCfg == null || rawCfg == null || !rawCfg.ContainsKey("profiles") || !rawCfg.ContainsKey("alarms") || importedCfg.profiles == null || importedCfg.alarms == null) {
                        error = "El formato del archivo de respaldo no es válido.";
                        return false;
                    }
                    // Preservar los usuarios del sistema actual si no van en el backup
                    if (importedCfg.users == null || !importedCfg.users.Any(u => u.role == "admin")) {
                        // A backup without users, or without any admin, keeps the current user
                        // list, so the import cannot leave the system with no admin.
                        importedCfg.users = _config.users;
                    }
                    // Read before _config is replaced, because afterwards only the imported port
                    // is available.
                    int currentPort = _config.port;
                    // From here on every caller sees the imported config, even before it has been
                    // repaired and saved.
                    _config = importedCfg;
                    // This fills in any lists the backup lacks before saving. A non-positive port
                    // falls back to the port in use before the import.
                    EnsureConfigIntegrity(currentPort);
                    // The imported config replaces config.json in the same way as any other
                    // change.
                    SaveInternal();
                    return true;
                } catch (Exception ex) {
                    error = "Error al importar configuración: " + ex.Message;
                    return false;
                }
            }
        }
    }
}
