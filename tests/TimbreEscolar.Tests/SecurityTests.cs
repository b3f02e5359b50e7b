/*
 * Drives the running HTTP server through TestServer, plus direct calls to
 * Security.ValidateAudioUpload, to check several things: login lockout, logout, ending a deleted
 * user's sessions, and which audio uploads are accepted. Each server test first calls
 * TestServer.Reset, which gives it a fresh database and clears the failed-login count for the
 * loopback address. That way no lockout or extra user from an earlier test leaks in.
 */
using System;
using System.Text;
using TimbreEscolar;
using Xunit;

namespace TimbreEscolar.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void LoginLockoutAndLogout()
        {
            TestServer.Reset();
            string token = TestServer.Login("admin", "Admin123!");
            // The successful login happens before any failed attempt, so this token is still valid
            // for the logout check at the end.
            var me = TestServer.Send("GET", "/api/auth/me", token);
            Assert.Equal(200, me.Status);
            Assert.Contains("\"username\":\"admin\"", me.Text);

            var wrong = new { username = "admin", password = "incorrecta" };
            // Four wrong passwords in a row each get 401, and only the fifth attempt answers 429.
            for (int i = 1; i <= 4; i++)
            {
                Assert.Equal(401, TestServer.Send("POST", "/api/auth/login", json: wrong).Status);
            }
            Assert.Equal(429, TestServer.Send("POST", "/api/auth/login", json: wrong).Status);
            // Once locked, even the correct password is refused with 429, so the lockout does not
            // depend on whether the password is right.
            Assert.Equal(429, TestServer.Send("POST", "/api/auth/login", json: new { username = "admin", password = "Admin123!" }).Status);

            // Logout works with the token issued before the lockout, and afterwards that same
            // token is rejected with 401.
            Assert.Equal(200, TestServer.Send("POST", "/api/auth/logout", token).Status);
            Assert.Equal(401, TestServer.Send("GET", "/api/auth/me", token).Status);
            Assert.Equal(401, TestServer.Send("GET", "/api/data").Status);
        }

        [Fact]
        public void UploadedWavStreamsBackAndTextNamedMp3IsRefused()
        {
            TestServer.Reset();
            string token = TestServer.Login("gestor", "Gestor123!");
            byte[] wav = TestServer.MakeWav();

            // The multipart body is built by hand from a header part, the raw WAV bytes and the
            // closing delimiter, with a fresh random boundary each run.
            string boundary = "----limite" + Guid.NewGuid().ToString("N");
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"Timbre Nuevo.WAV\"\r\nContent-Type: audio/wav\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            byte[] body = new byte[head.Length + wav.Length + tail.Length];
            head.CopyTo(body, 0);
            wav.CopyTo(body, head.Length);
            tail.CopyTo(body, head.Length + wav.Length);

            var up = TestServer.Send("POST", "/api/audio/upload", token, body: body, contentType: "multipart/form-data; boundary=" + boundary);
            Assert.Equal(200, up.Status);
            // The original name keeps its space and upper-case extension, while the stored file
            // name ends in lower-case .wav.
            Assert.Equal("Timbre Nuevo.WAV", up.Json["originalName"]);
            Assert.EndsWith(".wav", (string)up.Json["fileName"]);

            // The stream route gets the token in the query string rather than the Authorization
            // header, and must return exactly the uploaded bytes as audio/wav.
            var stream = TestServer.Send("GET", "/api/audio/stream/" + up.Json["id"] + "?token=" + token);
            Assert.Equal(200, stream.Status);
            Assert.Equal("audio/wav", stream.ContentType);
            Assert.Equal(wav, stream.Bytes);

            // The JSON upload form with base64 data is refused with 400 because the bytes are
            // plain text, even though the name ends in .mp3.
            var text = TestServer.Send("POST", "/api/audio/upload", token, json: new { fileName = "cancion.mp3", dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("esto no es audio")) });
            Assert.Equal(400, text.Status);
        }

        [Fact]
        public void UploadRulesCheckNameSizeAndSignature()
        {
            // Ten samples give a 64-byte WAV, which is 44 header bytes plus 20 data bytes.
            byte[] wav = TestServer.MakeWav(10);
            string clean, ext, error;

            // A Windows path is cut down to its last name with its case kept, while the extension
            // comes back lower-cased.
            Assert.True(Security.ValidateAudioUpload(@"C:\musica\Entrada.Wav", wav, out clean, out ext, out error));
            Assert.Equal("Entrada.Wav", clean);
            Assert.Equal(".wav", ext);

            Assert.True(Security.ValidateAudioUpload("a.mp3", new byte[] { 0xFF, 0xFB, 0x90, 0x00 }, out clean, out ext, out error));
            Assert.True(Security.ValidateAudioUpload("b.mp3", Encoding.ASCII.GetBytes("ID3\u0004"), out clean, out ext, out error));
            Assert.True(Security.ValidateAudioUpload("c.ogg", Encoding.ASCII.GetBytes("OggS\0\u0002"), out clean, out ext, out error));

            // A real WAV named .ogg fails, so the content signature has to match the extension,
            // not just any known audio type.
            Assert.False(Security.ValidateAudioUpload("d.ogg", wav, out clean, out ext, out error));
            Assert.False(Security.ValidateAudioUpload("e.exe", wav, out clean, out ext, out error));
            Assert.False(Security.ValidateAudioUpload(" ", wav, out clean, out ext, out error));
            Assert.False(Security.ValidateAudioUpload("f.wav", new byte[0], out clean, out ext, out error));
            // The buffer is one byte over 30 MB, and copying the WAV header to its front leaves
            // size as the only rule broken.
            byte[] big = new byte[30 * 1024 * 1024 + 1];
            wav.CopyTo(big, 0);
            Assert.False(Security.ValidateAudioUpload("g.wav", big, out clean, out ext, out error));
            Assert.Contains("30 MB", error);
        }

        [Fact]
        public void DeletingAUserEndsItsSessions()
        {
            TestServer.Reset();
            string admin = TestServer.Login("admin", "Admin123!");
            var created = TestServer.Send("POST", "/api/users", admin, new { username = "conserje", displayName = "Conserje", role = "gestor", password = "Conserje1!" });
            Assert.Equal(200, created.Status);
            string token = TestServer.Login("conserje", "Conserje1!");
            Assert.Equal(200, TestServer.Send("GET", "/api/auth/me", token).Status);

            // Deleting the gestor user with the admin token must also end that user's open
            // session, so its old token now gets 401.
            Assert.Equal(200, TestServer.Send("DELETE", "/api/users/" + created.Json["id"], admin).Status);
            Assert.Equal(401, TestServer.Send("GET", "/api/auth/me", token).Status);
        }
    }
}
