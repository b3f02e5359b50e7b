/*
 * Hashes and checks passwords with PBKDF2, locks out a client IP after repeated failed logins,
 * keeps login sessions in memory, and checks uploaded audio files. A password gets a fresh random
 * salt, and both salt and hash are stored as Base64. A failure count is kept for each IP: from the
 * fifth failure the IP is locked for two minutes, and the entry is dropped once that lock has run
 * out. Sessions are keyed by a random hex token and last twelve hours from creation. Expired
 * sessions are removed only when their token is looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TimbreEscolar
{
    /// <summary>
    /// Password hashing, the login lockout per client IP, in-memory sessions and the check of
    /// uploaded audio. Every table here is guarded by its own lock, since the HTTP server calls in
    /// from pool threads.
    /// </summary>
    public static class Security
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int HashIterations = 10000;

        /// <summary>
        /// A failure at or after this count sets the lock; fewer failures never limit an IP.
        /// </summary>
        private const int MaxFailedLogins = 5;
        private static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
        private const int MaxAudioBytes = 30 * 1024 * 1024;

        /// <summary>
        /// Keyed by client IP, with a null IP stored under the empty string, so all null-IP callers
        /// share one entry.
        /// </summary>
        private static readonly Dictionary<string, FailedLogins> _failedLogins = new Dictionary<string, FailedLogins>();
        /// <summary>
        /// Keyed by session token; values are removed on expiry lookup, logout or user
        /// invalidation.
        /// </summary>
        private static readonly Dictionary<string, SessionInfo> _sessions = new Dictionary<string, SessionInfo>();

        private class FailedLogins
        {
            public int Count;
            /// <summary>
            /// Only meaningful once Count has reached MaxFailedLogins; it stays at its default
            /// before that.
            /// </summary>
            public DateTime LockedUntilUtc;
        }

        public class SessionInfo
        {
            public string Token { get; set; }
            public string CsrfToken { get; set; }
            public User User { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        // --- CONTRASEÑAS ---

        public static void HashPassword(string password, out string hash, out string salt)
        {
            // A new salt on every call means the same password hashes differently each time, so
            // verification must reuse the stored salt.
            byte[] saltBytes = RandomBytes(SaltBytes);
            salt = Convert.ToBase64String(saltBytes);
            hash = Convert.ToBase64String(Derive(password, saltBytes));
        }

        /// <summary>
        /// False for a blank password, hash or salt, or a salt that is not Base64.
        /// </summary>
        public static bool VerifyPassword(string password, string hash, string salt)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            try
            {
                byte[] expected = Convert.FromBase64String(hash);
                byte[] actual = Derive(password, Convert.FromBase64String(salt));
                // Every byte is compared, so the time taken does not tell how much matched.
                int diff = expected.Length ^ actual.Length;
                for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++)
                {
                    diff |= expected[i] ^ actual[i];
                }
                return diff == 0;
            }
            catch (FormatException)
            {
                // Reached when either the stored hash or the salt is not valid Base64.
                return false;
            }
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            // Changing the encoding, HashIterations or HashBytes makes every stored hash stop
            // verifying.
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, HashIterations))
            {
                return pbkdf2.GetBytes(HashBytes);
            }
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] data = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
            return data;
        }

        // --- BLOQUEO POR INTENTOS FALLIDOS ---

        /// <summary>
        /// True while the IP is locked out. Once the lockout has run out, its count starts again.
        /// </summary>
        public static bool IsRateLimited(string ip)
        {
            lock (_failedLogins)
            {
                FailedLogins entry;
                // No entry, or fewer than five failures, means no limit, however recent the
                // failures were.
                if (!_failedLogins.TryGetValue(ip ?? "", out entry) || entry.Count < MaxFailedLogins) return false;
                if (entry.LockedUntilUtc > DateTime.UtcNow) return true;
                // The lock has run out, so the entry is dropped and the next failure counts from
                // one again.
                _failedLogins.Remove(ip ?? "");
                return false;
            }
        }

        public static void RecordFailedLogin(string ip)
        {
            lock (_failedLogins)
            {
                FailedLogins entry;
                if (!_failedLogins.TryGetValue(ip ?? "", out entry))
                {
                    entry = new FailedLogins();
                    _failedLogins[ip ?? ""] = entry;
                }
                entry.Count++;
                // The fifth failure, and each failure after it, sets the lock to end two minutes
                // after that failure.
                if (entry.Count >= MaxFailedLogins)
                {
                    entry.LockedUntilUtc = DateTime.UtcNow + LockoutTime;
                    Console.WriteLine("[Security] Bloqueo temporal de inicio de sesión para " + ip);
                }
            }
        }

        public static void ClearFailedLogins(string ip)
        {
            lock (_failedLogins)
            {
                // Forgets the count entirely, so any earlier failures from this IP no longer count
                // toward a lock.
                _failedLogins.Remove(ip ?? "");
            }
        }

        // --- SESIONES ---

        public static SessionInfo CreateSession(User user, string ip)
        {
            // Token and CsrfToken come from separate random draws, so neither can be worked out
            // from the other.
            var session = new SessionInfo
            {
                Token = NewToken(),
                CsrfToken = NewToken(),
                User = user,
                ExpiresUtc = DateTime.UtcNow + SessionLifetime
            };
            lock (_sessions)
            {
                _sessions[session.Token] = session;
            }
            return session;
        }

        /// <summary>
        /// Null for a null, unknown or expired token; an expired session is dropped here.
        /// </summary>
        public static SessionInfo ValidateSession(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (_sessions)
            {
                SessionInfo session;
                if (!_sessions.TryGetValue(token, out session)) return null;
                // A session counts as expired at exactly ExpiresUtc. Nothing here extends it, so
                // it ends twelve hours after creation however often it is used.
                if (session.ExpiresUtc <= DateTime.UtcNow)
                {
                    _sessions.Remove(token);
                    return null;
                }
                return session;
            }
        }

        public static void InvalidateSession(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            lock (_sessions)
            {
                _sessions.Remove(token);
            }
        }

        public static void InvalidateSessionsForUser(string userId)
        {
            lock (_sessions)
            {
                // The matching keys are copied into a list first, because removing from the
                // dictionary while enumerating it would throw.
                foreach (var token in _sessions.Where(kv => kv.Value.User != null && kv.Value.User.id == userId).Select(kv => kv.Key).ToList())
                {
                    _sessions.Remove(token);
                }
            }
        }

        private static string NewToken()
        {
            // 32 random bytes become 64 lower-case hex characters once the dashes that
            // BitConverter puts between bytes are removed.
            return BitConverter.ToString(RandomBytes(32)).Replace("-", "").ToLowerInvariant();
        }

        // --- SUBIDA DE AUDIO ---

        /// <summary>
        /// Accepts only .mp3, .wav and .ogg files of at most 30 MB whose first bytes match their
        /// extension. cleanName is the name without any folder part; safeExtension is the
        /// lower-case extension of the detected type, used for the stored file.
        /// </summary>
        public static bool ValidateAudioUpload(string fileName, byte[] data, out string cleanName, out string safeExtension, out string error)
        {
            cleanName = "";
            safeExtension = "";
            error = "";

            if (string.IsNullOrWhiteSpace(fileName))
            {
                error = "Falta el nombre del archivo.";
                return false;
            }
            if (data == null || data.Length == 0)
            {
                error = "El archivo está vacío o no se recibió.";
                return false;
            }
            if (data.Length > MaxAudioBytes)
            {
                error = "El archivo supera el límite máximo permitido de 30 MB.";
                return false;
            }

            // Backslashes become slashes so that Path.GetFileName strips Windows-style folders on
            // any platform; for example, "C:\\musica\\Timbre.MP3" gives "Timbre.MP3", with
            // extension ".mp3".
            string name = Path.GetFileName(fileName.Replace('\\', '/').Trim());
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext != ".mp3" && ext != ".wav" && ext != ".ogg")
            {
                error = "Formato no permitido. Solo se aceptan archivos .mp3, .wav u .ogg.";
                return false;
            }
            // The detected type must equal the declared extension, so WAV bytes named .mp3 are
            // refused; unknown content returns null and never matches.
            if (DetectAudioExtension(data) != ext)
            {
                error = "El contenido del archivo no corresponde a un audio " + ext + " válido.";
                return false;
            }

            cleanName = name;
            safeExtension = ext;
            return true;
        }

        private static string DetectAudioExtension(byte[] d)
        {
            // RIFF at bytes 0–3 and WAVE at bytes 8–11; the chunk size in bytes 4–7 is not
            // checked.
            if (d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' && d[8] == 'W' && d[9] == 'A' && d[10] == 'V' && d[11] == 'E') return ".wav";
            if (d.Length >= 4 && d[0] == 'O' && d[1] == 'g' && d[2] == 'g' && d[3] == 'S') return ".ogg";
            // An ID3 tag header at the start.
            if (d.Length >= 3 && d[0] == 'I' && d[1] == 'D' && d[2] == '3') return ".mp3";
            // An MP3 without ID3 tag starts with an MPEG frame: 11 sync bits set.
            if (d.Length >= 2 && d[0] == 0xFF && (d[1] & 0xE0) == 0xE0) return ".mp3";
            return null;
        }
    }
}
