/*
 * Shared harness for the tests, which talk to the server over loopback through Send and Login.
 * Reset gives each test a new database in its own temp folder, while the audio engine and HTTP
 * server start only on the first call and are reused after that. Send must follow a Reset, since
 * the port it targets stays zero until the server starts. Response keeps the raw status, bytes and
 * content type, and parses them as text or JSON only when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using TimbreEscolar;
using Xunit;

// The program's classes are static and share their state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimbreEscolar.Tests
{
    /// <summary>
    /// The program as Program.Main joins it: the database on a fresh temp folder for each test,
    /// the audio engine and the HTTP server on a free loopback port, started once.
    /// </summary>
    public static class TestServer
    {
        /// <summary>
        /// Stays zero until the first Reset starts the server, and from then on holds that server's
        /// port.
        /// </summary>
        private static int _port;

        public static string WwwDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"); }
        }

        public static string NewDataDir()
        {
            // Uses a new GUID on each call, so every test's database gets a folder no other test
            // used; the folders are not removed here.
            return Path.Combine(Path.GetTempPath(), "timbre_test_" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// A fresh database, nothing playing, and no login lockout left from an earlier test.
        /// Returns the server's port.
        /// </summary>
        public static int Reset()
        {
            Database.Initialize(NewDataDir(), 8080);
            if (_port == 0)
            {
                AudioEngine.Initialize();
                // Binding to port 0 lets the OS pick a free port, which is read and released just
                // before the server binds to it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                HttpServer.Start(port, WwwDir);
                _port = port;
            }
            AudioEngine.Stop();
            Security.ClearFailedLogins("127.0.0.1");
            return _port;
        }

        public class Response
        {
            public int Status;
            public byte[] Bytes;
            public string ContentType;
            public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
            public Dictionary<string, object> Json
            {
                // Works only when the body is a JSON object; an array cannot be cast, and text
                // that is not JSON throws.
                get { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Text); }
            }
        }

        public static Response Send(string method, string path, string token = null, object json = null, byte[] body = null, string contentType = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + path);
            req.Method = method;
            req.Timeout = 15000;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (json != null)
            {
                // A string is sent as-is as ready-made JSON, while any other object is serialized,
                // and json replaces any body argument.
                body = Encoding.UTF8.GetBytes(json as string ?? new JavaScriptSerializer().Serialize(json));
                contentType = contentType ?? "application/json";
            }
            if (contentType != null) req.ContentType = contentType;
            if (body != null)
            {
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                resp = (HttpWebResponse)ex.Response;
            }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return new Response { Status = (int)resp.StatusCode, Bytes = ms.ToArray(), ContentType = resp.ContentType };
            }
        }

        public static string Login(string username, string password)
        {
            var r = Send("POST", "/api/auth/login", json: new { username = username, password = password });
            Assert.Equal(200, r.Status);
            return (string)r.Json["token"];
        }

        /// <summary>
        /// A short mono 16-bit PCM WAV file with a real header.
        /// </summary>
        public static byte[] MakeWav(int samples = 4000)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is 36 header bytes plus the data; 4000 default samples give 8000
                // data bytes, 8036 here and 8044 bytes in all.
                w.Write(36 + samples * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(8000);
                // The byte rate is 8000 Hz × 1 channel × 2 bytes = 16000, with a block align of 2,
                // so the default 4000 samples last half a second.
                w.Write(16000);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples * 2);
                // An amplitude of 8000 stays inside the short range, so no sample overflows.
                for (int i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i / 5.0)));
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
