/*
 * End-to-end tests of the HTTP API through the TestServer helper. Each test first resets the
 * shared data, logs in seeded users to get tokens, and then sends requests. Tests check status
 * codes and JSON, and sometimes read Database directly to confirm what was stored. Most checks
 * compare what the admin role may do with what the gestor role may do. Because server and data are
 * static and shared, each test depends on the Reset call at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TimbreEscolar;
using Xunit;

namespace TimbreEscolar.Tests
{
    public class HttpServerTests
    {
        /// <summary>
        /// Finds the object with the given id in a JSON array of the response; null when absent, so
        /// tests can check both presence and absence.
        /// </summary>
        private static Dictionary<string, object> Item(TestServer.Response data, string list, string id)
        {
            return ((object[])data.Json[list]).Cast<Dictionary<string, object>>().FirstOrDefault(x => (string)x["id"] == id);
        }

        [Fact]
        public void StatusAndDataShowTheActiveProfileAndItsNextBell()
        {
            TestServer.Reset();
            string gestor = TestServer.Login("gestor", "Gestor123!");

            var status = TestServer.Send("GET", "/api/status", gestor).Json;
            Assert.Equal("normal", status["currentProfileId"]);
            // Compared with the ISO weekday the scheduler uses, so Sunday is 7 here as well.
            Assert.Equal(Scheduler.GetIsoDayOfWeek(DateTime.Now), status["currentDayOfWeek"]);
            Assert.NotEmpty((object[])status["serverLanIps"]);
            Assert.NotNull(status["nextAlarm"]);
            Assert.Equal(false, ((Dictionary<string, object>)status["playback"])["isPlaying"]);

            var data = TestServer.Send("GET", "/api/data", gestor);
            Assert.NotNull(Item(data, "alarms", "alm_entrada"));
            Assert.NotNull(Item(data, "specialAlerts", "evacuacion"));
        }

        [Fact]
        public void AdminEditsBellsAndGestorOnlyChangesTheirSound()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            string gestor = TestServer.Login("gestor", "Gestor123!");
            var bell = new Dictionary<string, object>
            {
                { "name", "Prueba" }, { "time", "8:15" }, { "days", new[] { 1, 3 } }, { "audioId", "audio_timbre_clasico" },
                { "durationSeconds", 5 }, { "volume", 60 }, { "fadeInOut", false }
            };
            Assert.Equal(403, TestServer.Send("POST", "/api/alarms", gestor, bell).Status);
            var created = TestServer.Send("POST", "/api/alarms", admin, bell).Json;
            // The time sent as "8:15" is stored and returned padded to hh:mm:ss.
            Assert.Equal("08:15:00", created["time"]);
            string path = "/api/alarms/" + created["id"];

            bell["time"] = "08:20";
            Assert.Equal(403, TestServer.Send("PUT", path, gestor, bell).Status);
            Assert.Equal(200, TestServer.Send("PUT", path, admin, bell).Status);

            // The gestor may send the whole bell back as long as only its sound differs.
            bell["audioId"] = "audio_recreo_1";
            // An offset into the track is accepted as part of the sound.
            bell["startOffsetSeconds"] = 2;
            Assert.Equal(200, TestServer.Send("PUT", path + "/media", gestor, bell).Status);
            bell["volume"] = 70;
            // Volume is not part of the sound, so the whole request is refused.
            Assert.Equal(403, TestServer.Send("PUT", path + "/media", gestor, bell).Status);
            var stored = Database.GetAlarmById((string)created["id"]);
            Assert.Equal("08:20:00", stored.time);
            Assert.Equal("audio_recreo_1", stored.audioId);
            Assert.Equal(2, stored.startOffsetSeconds);
            // The refused request left the volume at 60, while the earlier accepted sound change
            // is kept.
            Assert.Equal(60, stored.volume);

            Assert.Equal(403, TestServer.Send("DELETE", path, gestor).Status);
            Assert.Equal(200, TestServer.Send("DELETE", path, admin).Status);
            // The second delete finds nothing and gets 404.
            Assert.Equal(404, TestServer.Send("DELETE", path, admin).Status);
        }

        [Fact]
        public void PlaylistsAreEditedByAnyRoleAndDeletingAudioTakesItOut()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            string gestor = TestServer.Login("gestor", "Gestor123!");
            // A gestor may upload audio; MakeWav supplies the bytes of a valid WAV file.
            var audio = TestServer.Send("POST", "/api/audio/upload", gestor, new { fileName = "corto.wav", dataBase64 = Convert.ToBase64String(TestServer.MakeWav()) }).Json;
            var list = TestServer.Send("POST", "/api/playlists", gestor, new { name = "Viernes", trackIds = new[] { "audio_recreo_1", audio["id"] }, shuffle = false }).Json;
            string path = "/api/playlists/" + list["id"];
            Assert.Equal(200, TestServer.Send("PUT", path, gestor, new { name = "Viernes tarde", trackIds = new[] { audio["id"], "audio_recreo_2" }, shuffle = false }).Status);

            Assert.Equal(403, TestServer.Send("DELETE", "/api/audio/" + audio["id"], gestor).Status);
            Assert.Equal(200, TestServer.Send("DELETE", "/api/audio/" + audio["id"], admin).Status);
            // Deleting the audio also removed it from the playlist, leaving only audio_recreo_2 of
            // the edited track list.
            var stored = Database.GetPlaylistById((string)list["id"]);
            Assert.Equal("Viernes tarde", stored.name);
            Assert.Equal(new[] { "audio_recreo_2" }, stored.trackIds);
            Assert.Equal(404, TestServer.Send("GET", "/api/audio/stream/" + audio["id"], admin).Status);

            Assert.Equal(403, TestServer.Send("DELETE", path, gestor).Status);
            Assert.Equal(200, TestServer.Send("DELETE", path, admin).Status);
            Assert.Null(Database.GetPlaylistById((string)list["id"]));
        }

        [Fact]
        public void SettingsProfilesAndHolidaysAreForTheAdmin()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            string gestor = TestServer.Login("gestor", "Gestor123!");
            Assert.Equal(403, TestServer.Send("PUT", "/api/settings/profile", gestor, new { systemEnabled = false }).Status);

            var profile = TestServer.Send("POST", "/api/profiles", admin, new { name = "Verano" }).Json;
            // Switches to the new profile and pauses the system in one request.
            TestServer.Send("PUT", "/api/settings/profile", admin, new { activeProfileId = profile["id"], systemEnabled = false });
            // An unknown profile id leaves the active profile as it was, and the omitted
            // systemEnabled stays false.
            TestServer.Send("PUT", "/api/settings/profile", admin, new { activeProfileId = "no_existe" });
            var status = TestServer.Send("GET", "/api/status", admin).Json;
            Assert.Equal("Verano", status["currentProfileName"]);
            Assert.Equal(false, status["systemEnabled"]);

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Only a start date is given, yet today counts as a holiday.
            var holiday = TestServer.Send("POST", "/api/holidays", admin, new { name = "Fiesta local", startDate = today }).Json;
            Assert.Equal("Fiesta local", TestServer.Send("GET", "/api/status", admin).Json["currentHolidayName"]);
            Assert.Equal(200, TestServer.Send("DELETE", "/api/holidays/" + holiday["id"], admin).Status);
            Assert.Equal(false, TestServer.Send("GET", "/api/status", admin).Json["isHoliday"]);
        }

        [Fact]
        public void PlaybackRingsStopsAndAFixedBellEndsByItself()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            Assert.Equal(403, TestServer.Send("POST", "/api/playback/trigger", TestServer.Login("gestor", "Gestor123!"), new { alarmId = "alm_entrada" }).Status);
            Assert.Equal(404, TestServer.Send("POST", "/api/playback/trigger", admin, new { alarmId = "no_existe" }).Status);

            var bell = TestServer.Send("POST", "/api/playback/trigger", admin, new { alarmId = "alm_inicio_recreo" }).Json;
            var playback = (Dictionary<string, object>)bell["playback"];
            Assert.Equal("Música de Recreo", playback["playlistName"]);
            // A bell tied to a playlist runs in until_next mode.
            Assert.Equal("until_next", playback["durationMode"]);

            // The emergency alert plays its siren track while the bell is playing.
            var alert = TestServer.Send("POST", "/api/playback/emergency", admin, new { alertId = "evacuacion" }).Json;
            Assert.Equal("audio_sirena", ((Dictionary<string, object>)alert["playback"])["currentTrackId"]);
            var stopped = TestServer.Send("POST", "/api/playback/stop", admin).Json;
            Assert.Equal(false, ((Dictionary<string, object>)stopped["playback"])["isPlaying"]);

            // A trigger with only an audioId and a one-second duration runs under a fixed name.
            // After a two-second wait it has stopped by itself.
            var adHoc = TestServer.Send("POST", "/api/playback/trigger", admin, new { audioId = "audio_timbre_clasico", durationSeconds = 1 }).Json;
            Assert.Equal("Disparo Manual", ((Dictionary<string, object>)adHoc["playback"])["currentAlarmName"]);
            Thread.Sleep(2000);
            playback = (Dictionary<string, object>)TestServer.Send("GET", "/api/status", admin).Json["playback"];
            Assert.Equal(false, playback["isPlaying"]);
        }

        [Fact]
        public void UsersAreManagedButTheLastAdminStays()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            Assert.Equal(403, TestServer.Send("GET", "/api/users", TestServer.Login("gestor", "Gestor123!")).Status);

            // The only admin can be neither demoted nor deleted, so both requests get 400.
            Assert.Equal(400, TestServer.Send("PUT", "/api/users/usr_admin", admin, new { role = "gestor" }).Status);
            Assert.Equal(400, TestServer.Send("DELETE", "/api/users/usr_admin", admin).Status);

            var created = TestServer.Send("POST", "/api/users", admin, new { username = "jefa", role = "gestor", password = "Jefa123!" }).Json;
            // A duplicate username differing only in case is refused.
            Assert.Equal(400, TestServer.Send("POST", "/api/users", admin, new { username = "JEFA", password = "Otra123!" }).Status);
            Assert.Equal(200, TestServer.Send("PUT", "/api/users/" + created["id"], admin, new { displayName = "Jefa de Estudios", role = "admin", password = "Nueva123!" }).Status);
            string jefa = TestServer.Login("jefa", "Nueva123!");
            // With jefa promoted to admin, usr_admin is no longer the last admin and can be
            // deleted.
            Assert.Equal(200, TestServer.Send("DELETE", "/api/users/usr_admin", jefa).Status);
            var users = TestServer.Send("GET", "/api/users", jefa);
            Assert.Null(Item(users, "users", "usr_admin"));
            Assert.Equal("Jefa de Estudios", Item(users, "users", (string)created["id"])["displayName"]);
        }

        [Fact]
        public void LogsAndABackupThatRoundTrips()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            var logs = (object[])TestServer.Send("GET", "/api/logs", admin).Json["logs"];
            // The first log entry is the login made just above.
            Assert.Equal("LOGIN_OK", ((Dictionary<string, object>)logs[0])["action"]);
            // A token in the query string is refused for logs, though the export below accepts
            // one.
            Assert.Equal(401, TestServer.Send("GET", "/api/logs?token=" + admin).Status);

            var export = TestServer.Send("GET", "/api/backup/export?token=" + admin);
            Assert.Equal(200, export.Status);
            TestServer.Send("POST", "/api/profiles", admin, new { name = "Temporal" });
            // Importing the raw export bytes replaces the data, so the profile Temporal is gone
            // and the count is back to 3.
            Assert.Equal(200, TestServer.Send("POST", "/api/backup/import", admin, body: export.Bytes).Status);
            Assert.Equal(3, ((object[])TestServer.Send("GET", "/api/data", admin).Json["profiles"]).Length);
            // The same export is also accepted wrapped as a string in configJson.
            Assert.Equal(200, TestServer.Send("POST", "/api/backup/import", admin, new { configJson = export.Text }).Status);

            // A body without configJson, and a config with no profiles, are both refused, and the
            // seeded data stays in place.
            Assert.Equal(400, TestServer.Send("POST", "/api/backup/import", admin, new { systemEnabled = false }).Status);
            Assert.Equal(400, TestServer.Send("POST", "/api/backup/import", admin, new { configJson = "{\"profiles\":[]}" }).Status);
            Assert.NotNull(Database.GetAlarmById("alm_entrada"));
        }

        [Fact]
        public void PanelFilesAreServedAndPathsOutsideWwwAreRefused()
        {
            TestServer.Reset();
            var index = TestServer.Send("GET", "/");
            Assert.Equal("text/html; charset=utf-8", index.ContentType);
            Assert.Contains("<script src=\"app.js\"></script>", index.Text);
            var script = TestServer.Send("GET", "/app.js");
            Assert.Equal("application/javascript; charset=utf-8", script.ContentType);
            Assert.Contains("/api/auth/login", script.Text);

            // Sent by hand, since a web client would resolve the dots before sending.
            using (var client = new TcpClient("127.0.0.1", HttpServer.Port))
            {
                var stream = client.GetStream();
                // %2e%2e is an encoded "..", which would point outside the served folder; the
                // server answers 403.
                byte[] request = Encoding.ASCII.GetBytes("GET /%2e%2e/TimbreEscolar.exe HTTP/1.1\r\nHost: localhost\r\n\r\n");
                stream.Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.1 403", new StreamReader(stream).ReadLine());
            }
        }

        [Fact]
        public void OptionsAnswersAndUnknownRoutesAreRefused()
        {
            TestServer.Reset();
            // OPTIONS is answered without any token.
            Assert.Equal(200, TestServer.Send("OPTIONS", "/api/alarms").Status);
            // An unknown route gives 404 to an admin but 403 to a gestor.
            Assert.Equal(404, TestServer.Send("GET", "/api/no_existe", TestServer.Login("admin", "Admin123!")).Status);
            Assert.Equal(403, TestServer.Send("GET", "/api/no_existe", TestServer.Login("gestor", "Gestor123!")).Status);
        }
    }
}
