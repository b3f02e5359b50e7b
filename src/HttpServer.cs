/*
 * Runs a small HTTP/1.1 server on a raw TcpListener that answers a JSON API under /api/ and serves
 * static files from a web directory. Start binds every interface and starts a background accept
 * thread. Each accepted connection goes to the thread pool, where HandleClient reads one request
 * with ReadHttpRequest, answers it, and closes the socket, so a connection carries exactly one
 * exchange. API requests go through HandleApiRequest, which handles login before any session
 * check, then matches method and path in a fixed order, with a role gate in front of the
 * admin-only routes. All responses are written by SendBinaryResponse, and the static fields set by
 * Start are read by every worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TimbreEscolar
{
    public static class HttpServer
    {
        /// <summary>
        /// Created by Start. Stop closes it, which makes the blocking AcceptTcpClient call in
        /// AcceptLoop throw and lets that loop end.
        /// </summary>
        private static TcpListener _listener;
        /// <summary>
        /// Cleared by Stop before the listener is stopped, so the exception AcceptLoop then catches
        /// is read as shutdown and not as a transient error to retry.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Holds 8080 until Start replaces it with the requested port, and is reported to clients
        /// by /api/status.
        /// </summary>
        private static int _port = 8080;
        /// <summary>
        /// Absolute web root set by Start. ServeStaticFile only serves a file whose resolved full
        /// path starts with this directory plus a separator.
        /// </summary>
        private static string _wwwDir;

        public static int Port { get { return _port; } }
        public static bool IsRunning { get { return _running; } }

        /// <summary>
        /// Call once before any request is expected. Port and web root are stored first, and a bind
        /// failure thrown by _listener.Start leaves _running false with no accept thread started.
        /// The thread is a background thread, so it does not keep the process alive on its own.
        /// </summary>
        public static void Start(int port, string wwwDir)
        {
            _port = port;
            // A relative directory is resolved here against the current working directory, so the
            // later prefix check in ServeStaticFile compares two absolute paths.
            _wwwDir = Path.GetFullPath(wwwDir);
            _listener = new TcpListener(IPAddress.Any, _port);
            _listener.Start();
            _running = true;

            var acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            acceptThread.Start();
            Console.WriteLine("[HttpServer] Escuchando en http://0.0.0.0:" + _port + " (www: " + _wwwDir + ")");
        }

        /// <summary>
        /// New accepts stop, but connections already handed to the thread pool run to completion.
        /// Any exception from closing the listener is swallowed, so calling Stop before Start or
        /// twice does nothing harmful.
        /// </summary>
        public static void Stop()
        {
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        /// <summary>
        /// Collects the IPv4 unicast addresses of every interface that is up and not loopback, so
        /// clients can be told how to reach the server on the local network. An exception during
        /// enumeration keeps whatever was already collected.
        /// </summary>
        public static List<string> GetLocalLanIps()
        {
            var ips = new List<string>();
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var netIf in interfaces)
                {
                    if (netIf.OperationalStatus == OperationalStatus.Up && netIf.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var addr in netIf.GetIPProperties().UnicastAddresses)
                        {
                            // Only InterNetwork (IPv4) addresses are kept, so IPv6 addresses never
                            // appear in the status payload.
                            if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                ips.Add(addr.Address.ToString());
                            }
                        }
                    }
                }
            }
            catch { }
            // The fallback means the returned list is never empty, even on a machine with no
            // usable interface.
            if (ips.Count == 0) ips.Add("127.0.0.1");
            return ips;
        }

        /// <summary>
        /// Each accepted client is queued to the thread pool at once, so a slow request never
        /// delays the next accept. While _running is true, any accept failure is swallowed and the
        /// loop simply tries again. After Stop, the same failure breaks the loop.
        /// </summary>
        private static void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(HandleClient), client);
                }
                catch
                {
                    if (!_running) break;
                }
            }
        }

        /// <summary>
        /// Handles one request per connection. The finally block closes the client on every path,
        /// including the early returns for unreadable or OPTIONS requests and any exception thrown
        /// while routing.
        /// </summary>
        private static void HandleClient(object obj)
        {
            TcpClient client = (TcpClient)obj;
            try
            {
                // The 15-second limits bound how long a pool thread can be held by a client that
                // stops sending or reading. A timeout surfaces as an IOException and ends in the
                // catch below.
                client.ReceiveTimeout = 15000;
                client.SendTimeout = 15000;

                string clientIp = "127.0.0.1";
                try
                {
                    var ep = client.Client.RemoteEndPoint as IPEndPoint;
                    if (ep != null)
                    {
                        clientIp = ep.Address.ToString();
                    }
                }
                catch { }

                using (NetworkStream ns = client.GetStream())
                {
                    var request = ReadHttpRequest(ns, clientIp);
                    // Null means the header block was over 64 KiB or the request line could not be
                    // split. The connection is then closed without any response.
                    if (request == null) return;

                    // OPTIONS gets a 200 with {"ok":true} for any path, before routing and before
                    // any token check.
                    if (request.Method == "OPTIONS")
                    {
                        SendJsonResponse(ns, 200, "OK", new { ok = true });
                        return;
                    }

                    // The prefix test ignores case, so /API/status is routed to the API too. Every
                    // other path, including /api without the trailing slash, is treated as a
                    // static file.
                    if (request.Path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        HandleApiRequest(ns, request);
                    }
                    else
                    {
                        ServeStaticFile(ns, request);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. No error response is attempted, so the client sees
                // whatever was already written and then the connection closing.
                Console.WriteLine("[HttpServer] Error procesando cliente: " + ex.Message);
            }
            finally
            {
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Query and Headers use case-insensitive keys, and a later duplicate overwrites an earlier
        /// one. Body starts as an empty array. ReadHttpRequest sets it to null only when the
        /// declared Content-Length is over its limit, and HandleApiRequest tests for that null.
        /// </summary>
        private class ParsedHttpRequest
        {
            public string Method;
            public string RawUrl;
            public string Path;
            public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = new byte[0];
            public string ClientIp = "127.0.0.1";
        }

        /// <summary>
        /// Reads the header block one byte at a time until the blank line, so no body bytes are
        /// taken from the stream early. It then reads exactly Content-Length bytes. For example, a
        /// POST with Content-Length: 27 yields a 27-byte Body, and a GET without that header keeps
        /// the empty array.
        /// </summary>
        private static ParsedHttpRequest ReadHttpRequest(NetworkStream ns, string clientIp)
        {
            var headerBytes = new List<byte>(2048);
            int b;
            while ((b = ns.ReadByte()) != -1)
            {
                headerBytes.Add((byte)b);
                int len = headerBytes.Count;
                // The four bytes 13, 10, 13, 10 are CR LF CR LF, the empty line that ends an HTTP
                // header block.
                if (len >= 4 && headerBytes[len - 4] == 13 && headerBytes[len - 3] == 10 && headerBytes[len - 2] == 13 && headerBytes[len - 1] == 10)
                {
                    break;
                }
                // A header block that reaches 65,537 bytes without its terminator aborts the
                // request.
                if (len > 65536) return null;
            }
            // The stream closed before four bytes arrived. If at least four bytes did arrive
            // before the stream ended, parsing goes on with whatever was received.
            if (headerBytes.Count < 4) return null;

            string headerText = Encoding.UTF8.GetString(headerBytes.ToArray());
            var lines = headerText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) return null;

            // The request line is split on single spaces. "GET /api/status HTTP/1.1" gives three
            // parts, of which only the method (upper-cased) and the target are used. The version
            // is ignored.
            var firstLine = lines[0].Split(' ');
            if (firstLine.Length < 2) return null;

            var req = new ParsedHttpRequest
            {
                Method = firstLine[0].Trim().ToUpperInvariant(),
                RawUrl = firstLine[1].Trim(),
                ClientIp = clientIp
            };

            // Path is the unescaped text before '?'. The query is split on '&', and each key and
            // value is unescaped separately. Example: "/api/x?token=a%20b&flag" gives Path
            // "/api/x" and Query["token"] = "a b". "flag" is dropped because it has no '='.
            // Uri.UnescapeDataString does not turn '+' into a space.
            int qIdx = req.RawUrl.IndexOf('?');
            if (qIdx >= 0)
            {
                req.Path = Uri.UnescapeDataString(req.RawUrl.Substring(0, qIdx));
                string qStr = req.RawUrl.Substring(qIdx + 1);
                var pairs = qStr.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in pairs)
                {
                    int eIdx = p.IndexOf('=');
                    // eIdx > 0 also drops pairs with an empty key such as "=value".
                    if (eIdx > 0)
                    {
                        string k = Uri.UnescapeDataString(p.Substring(0, eIdx));
                        string v = Uri.UnescapeDataString(p.Substring(eIdx + 1));
                        req.Query[k] = v;
                    }
                }
            }
            else
            {
                req.Path = Uri.UnescapeDataString(req.RawUrl);
            }

            // Splitting at the first colon keeps values that themselves contain colons, such as a
            // Host header with a port. Lines without a colon are ignored, and a repeated header
            // name keeps its last value.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string hKey = line.Substring(0, colon).Trim();
                    string hVal = line.Substring(colon + 1).Trim();
                    req.Headers[hKey] = hVal;
                }
            }

            // A missing, non-numeric or negative Content-Length leaves the length at 0 or below,
            // so no body is read and Body stays an empty array.
            long contentLength = 0;
            if (req.Headers.ContainsKey("Content-Length"))
            {
                long.TryParse(req.Headers["Content-Length"], out contentLength);
            }
            // 45 * 1024 * 1024 is 47,185,920 bytes. Above that the body is left unread and Body
            // becomes null. Static file requests never look at Body, so only API routes react to
            // it.
            if (contentLength > 45 * 1024 * 1024)
            {
                req.Body = null;
                return req;
            }

            if (contentLength > 0)
            {
                // The buffer matches the declared length. If the stream ends early, the loop stops
                // and the unread tail stays zero-filled, so Body.Length always equals the declared
                // length.
                byte[] bodyBuf = new byte[contentLength];
                int readTotal = 0;
                while (readTotal < contentLength)
                {
                    // The cast to int holds because contentLength has already been capped at about
                    // 47 million.
                    int chunk = ns.Read(bodyBuf, readTotal, (int)contentLength - readTotal);
                    if (chunk <= 0) break;
                    readTotal += chunk;
                }
                req.Body = bodyBuf;
            }

            return req;
        }

        /// <summary>
        /// MaxJsonLength is raised to 52,428,800 characters. A UTF-8 body under the 45 MiB read
        /// limit decodes to no more characters than it has bytes, so any accepted body fits for
        /// parsing. The same cap applies when responses are serialized.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 50 * 1024 * 1024;
            return ser;
        }

        /// <summary>
        /// An empty or whitespace body, or JSON that is not an object (such as an array or a bare
        /// number), yields an empty dictionary. Malformed JSON makes DeserializeObject throw, and
        /// HandleClient catches that. The result is copied with OrdinalIgnoreCase, so a body key
        /// "UserName" is found by GetStr(body, "username").
        /// </summary>
        private static Dictionary<string, object> ParseJsonBody(ParsedHttpRequest req)
        {
            if (req.Body == null || req.Body.Length == 0) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string json = Encoding.UTF8.GetString(req.Body);
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var ser = CreateSerializer();
            var outDict = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (outDict == null) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            return new Dictionary<string, object>(outDict, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for the token in a fixed order: the Authorization header, then X-Auth-Token, then
        /// the token query parameter if the caller allows it. Example: "Bearer abc " yields "abc".
        /// An Authorization value without the Bearer prefix is returned trimmed as it stands. With
        /// none present, null is returned and handed to ValidateSession.
        /// </summary>
        private static string ExtractToken(ParsedHttpRequest req, bool allowQueryToken)
        {
            if (req.Headers.ContainsKey("Authorization"))
            {
                string auth = req.Headers["Authorization"];
                if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    return auth.Substring(7).Trim();
                return auth.Trim();
            }
            if (req.Headers.ContainsKey("X-Auth-Token"))
            {
                return req.Headers["X-Auth-Token"].Trim();
            }
            if (allowQueryToken && req.Query.ContainsKey("token"))
            {
                return req.Query["token"].Trim();
            }
            return null;
        }

        /// <summary>
        /// Routes are tested top to bottom, and the first match returns. Login is handled before
        /// any token check. The alarm media route has to stay ahead of the generic PUT /api/alarms/
        /// route, whose prefix test would also match it. Everything after the role gate near the
        /// end is admin-only, and that includes unknown paths: a non-admin gets 403 for them, while
        /// an admin gets the final 404.
        /// </summary>
        private static void HandleApiRequest(NetworkStream ns, ParsedHttpRequest req)
        {
            // Trailing slashes are removed so "/api/status/" matches "/api/status". A bare "/"
            // trims to empty and is restored on the next line.
            string path = req.Path.TrimEnd('/');
            if (string.IsNullOrEmpty(path)) path = "/";
            string method = req.Method;

            // This check runs for every API route, login included, so any request whose declared
            // body was over the read limit gets this 400 before authentication.
            if (req.Body == null)
            {
                SendJsonResponse(ns, 400, "Bad Request", new { error = "El archivo supera el límite máximo permitido de 30 MB." });
                return;
            }

            // The rate limit is checked before the body is parsed, so a blocked IP gets 429
            // without its credentials being tested. A failure is recorded and audited, then the
            // limit is checked again, so the attempt that trips the limit already reports 429
            // instead of 401. Success clears the counter for that IP and returns a session token
            // together with a CSRF token.
            if (method == "POST" && string.Equals(path, "/api/auth/login", StringComparison.OrdinalIgnoreCase))
            {
                if (Security.IsRateLimited(req.ClientIp))
                {
                    Database.AddAuditLog("anonymous", "-", "LOGIN_LOCKED", "Bloqueo temporal por fuerza bruta.", req.ClientIp);
                    SendJsonResponse(ns, 429, "Too Many Requests", new { error = "Demasiados intentos fallidos. Por seguridad, espere 2 minutos." });
                    return;
                }

                var body = ParseJsonBody(req);
                // GetStr returns "" for a missing key, so a body without username passes an empty
                // string to the lookup.
                string username = GetStr(body, "username");
                string password = GetStr(body, "password");

                var user = Database.GetUserByUsername(username);
                if (user == null || !Security.VerifyPassword(password, user.passwordHash, user.passwordSalt))
                {
                    Security.RecordFailedLogin(req.ClientIp);
                    Database.AddAuditLog(username ?? "unknown", "-", "LOGIN_FAIL", "Intento de inicio de sesión fallido.", req.ClientIp);
                    if (Security.IsRateLimited(req.ClientIp))
                    {
                        SendJsonResponse(ns, 429, "Too Many Requests", new { error = "Se ha superado el límite de 5 intentos fallidos. Cuenta bloqueada temporalmente por 2 minutos." });
                        return;
                    }
                    SendJsonResponse(ns, 401, "Unauthorized", new { error = "Usuario o contraseña incorrectos." });
                    return;
                }

                Security.ClearFailedLogins(req.ClientIp);
                var session = Security.CreateSession(user, req.ClientIp);
                Database.AddAuditLog(user.username, user.role, "LOGIN_OK", "Inicio de sesión correcto.", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, token = session.Token, csrfToken = session.CsrfToken, user = user.ToDto() });
                return;
            }

            // Only these two GET routes accept a token from the query string. For every other
            // route, a ?token= parameter is ignored and only the headers count.
            bool allowQuery = (method == "GET" && path.StartsWith("/api/audio/stream/", StringComparison.OrdinalIgnoreCase)) ||
                              (method == "GET" && string.Equals(path, "/api/backup/export", StringComparison.OrdinalIgnoreCase));

            string token = ExtractToken(req, allowQuery);
            var sessionInfo = Security.ValidateSession(token);
            if (sessionInfo == null)
            {
                SendJsonResponse(ns, 401, "Unauthorized", new { error = "Sesión no válida o expirada. Inicie sesión nuevamente." });
                return;
            }

            var currentUser = sessionInfo.User;
            // Any role other than "admin", compared ignoring case, is treated as non-admin by
            // every check below.
            bool isAdmin = string.Equals(currentUser.role, "admin", StringComparison.OrdinalIgnoreCase);

            // Invalidates only the token that came with this request. Other sessions of the same
            // user are left as they are.
            if (method == "POST" && string.Equals(path, "/api/auth/logout", StringComparison.OrdinalIgnoreCase))
            {
                Security.InvalidateSession(token);
                Database.AddAuditLog(currentUser.username, currentUser.role, "LOGOUT", "Cierre de sesión.", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            if (method == "GET" && string.Equals(path, "/api/auth/me", StringComparison.OrdinalIgnoreCase))
            {
                SendJsonResponse(ns, 200, "OK", new { user = currentUser.ToDto() });
                return;
            }

            // The settings and alarm list come from one snapshot call. The next alarm is computed
            // only when the system is enabled and today is not a holiday, and otherwise is sent as
            // null. Times use the server's local clock.
            if (method == "GET" && string.Equals(path, "/api/status", StringComparison.OrdinalIgnoreCase))
            {
                var now = DateTime.Now;
                bool enabled;
                string currentProfileId, currentProfileName;
                bool isHoliday;
                string currentHolidayName;
                List<Alarm> alarms;
                Database.GetStatusSnapshot(out enabled, out currentProfileId, out currentProfileName, out isHoliday, out currentHolidayName, out alarms);

                NextAlarmInfo nextAlarm = (!enabled || isHoliday) ? null : Scheduler.GetNextAlarm(now, alarms);
                var playbackStatus = AudioEngine.GetStatus();

                SendJsonResponse(ns, 200, "OK", new
                {
                    currentTime = now.ToString("HH:mm:ss"),
                    currentDate = now.ToString("yyyy-MM-dd"),
                    currentDayOfWeek = Scheduler.GetIsoDayOfWeek(now),
                    systemEnabled = enabled,
                    currentProfileId = currentProfileId,
                    currentProfileName = currentProfileName,
                    isHoliday = isHoliday,
                    currentHolidayName = currentHolidayName,
                    serverLanIps = GetLocalLanIps(),
                    serverPort = _port,
                    nextAlarm = nextAlarm,
                    playback = playbackStatus
                });
                return;
            }

            // Open to every authenticated role, like the routes above the role gate.
            if (method == "GET" && string.Equals(path, "/api/data", StringComparison.OrdinalIgnoreCase))
            {
                SendJsonResponse(ns, 200, "OK", Database.GetPublicDataPayload());
                return;
            }

            // Admin only. A body with fields missing still produces a full alarm, because
            // ParseAlarmFromDict fills defaults. The response repeats the saved fields at top
            // level and also nests the whole object under "alarm".
            if (method == "POST" && string.Equals(path, "/api/alarms", StringComparison.OrdinalIgnoreCase))
            {
                if (!isAdmin)
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Intento no autorizado de crear timbre.", req.ClientIp);
                    SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. El rol Gestor no puede crear timbres." });
                    return;
                }

                var body = ParseJsonBody(req);
                var newAlarm = ParseAlarmFromDict(body);
                var saved = Database.CreateAlarm(newAlarm);
                Database.AddAuditLog(currentUser.username, currentUser.role, "ALARM_CREATE", "Creado timbre '" + saved.name + "' (" + saved.time + ")", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new
                {
                    ok = true,
                    id = saved.id,
                    profileId = saved.profileId,
                    name = saved.name,
                    time = saved.time,
                    days = saved.days,
                    enabled = saved.enabled,
                    type = saved.type,
                    audioId = saved.audioId,
                    playlistId = saved.playlistId,
                    durationMode = saved.durationMode,
                    durationSeconds = saved.durationSeconds,
                    startOffsetSeconds = saved.startOffsetSeconds,
                    volume = saved.volume,
                    fadeInOut = saved.fadeInOut,
                    alarm = saved
                });
                return;
            }

            // Takes the id from between the prefix and "/media". Example: "/api/alarms/a1/media"
            // gives "a1". The existence check comes before the role check, so an unknown id
            // returns 404 to any role.
            if (method == "PUT" && path.StartsWith("/api/alarms/", StringComparison.OrdinalIgnoreCase) && path.EndsWith("/media", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/alarms/".Length);
                idPart = idPart.Substring(0, idPart.Length - "/media".Length).Trim('/');

                var existing = Database.GetAlarmById(idPart);
                if (existing == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Timbre no encontrado." });
                    return;
                }

                var body = ParseJsonBody(req);

                // A non-admin may send a full alarm object, as long as every protected field
                // equals the stored value. Any single difference rejects the whole request with
                // 403. Name and profileId are compared after trimming, time after NormalizeTime,
                // and days without regard to order. Numbers or booleans that fail to parse count
                // as unchanged.
                if (!isAdmin)
                {
                    bool modifiedSchedulingFields = false;
                    if (body.ContainsKey("time") && body["time"] != null)
                    {
                        string t = Database.NormalizeTime(Convert.ToString(body["time"]));
                        if (t != existing.time) modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("durationSeconds") && body["durationSeconds"] != null)
                    {
                        int ds;
                        if (int.TryParse(Convert.ToString(body["durationSeconds"]), out ds) && ds != existing.durationSeconds)
                            modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("durationMode") && body["durationMode"] != null)
                    {
                        string md = Convert.ToString(body["durationMode"]);
                        if (md != existing.durationMode) modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("name") && body["name"] != null)
                    {
                        string n = Convert.ToString(body["name"]).Trim();
                        if (n != existing.name) modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("enabled") && body["enabled"] != null)
                    {
                        bool e;
                        if (bool.TryParse(Convert.ToString(body["enabled"]), out e) && e != existing.enabled)
                            modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("profileId") && body["profileId"] != null)
                    {
                        string pid = Convert.ToString(body["profileId"]).Trim();
                        if (pid != existing.profileId) modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("days") && body["days"] != null)
                    {
                        // ParseIntList keeps only values from 1 to 7, so [1,2,9] is compared as
                        // [1,2]. Sorting both sides makes [5,1,2,3,4] equal to a stored
                        // [1,2,3,4,5].
                        var newDays = ParseIntList(body["days"]);
                        var oldDaysSorted = existing.days.OrderBy(x => x).ToList();
                        var newDaysSorted = newDays.OrderBy(x => x).ToList();
                        if (!newDaysSorted.SequenceEqual(oldDaysSorted)) modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("volume") && body["volume"] != null)
                    {
                        int v;
                        if (int.TryParse(Convert.ToString(body["volume"]), out v) && v != existing.volume)
                            modifiedSchedulingFields = true;
                    }
                    if (body.ContainsKey("fadeInOut") && body["fadeInOut"] != null)
                    {
                        bool fio;
                        if (bool.TryParse(Convert.ToString(body["fadeInOut"]), out fio) && fio != existing.fadeInOut)
                            modifiedSchedulingFields = true;
                    }

                    if (modifiedSchedulingFields)
                    {
                        Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Gestor intentó modificar parámetros horarios protegidos del timbre '" + existing.name + "'", req.ClientIp);
                        SendJsonResponse(ns, 403, "Forbidden", new { error = "Operación denegada: el rol Gestor solo puede cambiar la canción o playlist asignada al timbre, no su hora ni su duración." });
                        return;
                    }
                }

                // An absent key is passed as null, so UpdateAlarmMediaOnly can tell "not sent"
                // apart from a key sent as null, which GetStr turns into "". A startOffsetSeconds
                // that is present but not a number falls back to the stored offset.
                string type = body.ContainsKey("type") ? GetStr(body, "type") : null;
                string audioId = body.ContainsKey("audioId") ? GetStr(body, "audioId") : null;
                string playlistId = body.ContainsKey("playlistId") ? GetStr(body, "playlistId") : null;
                int? startOff = body.ContainsKey("startOffsetSeconds") ? GetInt(body, "startOffsetSeconds", existing.startOffsetSeconds) : (int?)null;

                string err;
                // A null result is reported as 404, carrying whatever message Database put in err.
                var updated = Database.UpdateAlarmMediaOnly(idPart, type, audioId, playlistId, startOff, out err);
                if (updated == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "ALARM_MEDIA_UPDATE", "Actualizada música del timbre '" + updated.name + "' (" + updated.type + ")", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = updated.id, alarm = updated });
                return;
            }

            // Admin only, and the id is the rest of the path with slashes trimmed.
            // ParseAlarmFromDict fills in defaults for omitted fields. For example, a body without
            // volume hands 100 to UpdateAlarmFull.
            if (method == "PUT" && path.StartsWith("/api/alarms/", StringComparison.OrdinalIgnoreCase))
            {
                if (!isAdmin)
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Intento no autorizado de editar horario de timbre.", req.ClientIp);
                    SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. Solo el Administrador puede modificar horarios y duraciones." });
                    return;
                }

                string idPart = path.Substring("/api/alarms/".Length).Trim('/');
                var body = ParseJsonBody(req);
                var updates = ParseAlarmFromDict(body);
                string err;
                var updated = Database.UpdateAlarmFull(idPart, updates, out err);
                if (updated == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "ALARM_UPDATE", "Editado timbre '" + updated.name + "' (" + updated.time + ")", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = updated.id, alarm = updated });
                return;
            }

            // Admin only. A false result from DeleteAlarm is reported as 404.
            if (method == "DELETE" && path.StartsWith("/api/alarms/", StringComparison.OrdinalIgnoreCase))
            {
                if (!isAdmin)
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Intento no autorizado de eliminar timbre.", req.ClientIp);
                    SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. Solo el Administrador puede eliminar timbres." });
                    return;
                }

                string idPart = path.Substring("/api/alarms/".Length).Trim('/');
                bool ok = Database.DeleteAlarm(idPart);
                if (!ok)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Timbre no encontrado." });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "ALARM_DELETE", "Eliminado timbre ID " + idPart, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            // Open to every authenticated role, and three body formats are accepted. A
            // multipart/form-data Content-Type uses the first form part. An X-File-Name header
            // (URL-encoded) takes the raw body as the file. Otherwise the body is JSON with base64
            // data. In the JSON case, the first non-empty alias wins for both the name and the
            // data.
            if (method == "POST" && string.Equals(path, "/api/audio/upload", StringComparison.OrdinalIgnoreCase))
            {
                string fileName = "";
                byte[] fileBytes = null;

                string contentType = req.Headers.ContainsKey("Content-Type") ? req.Headers["Content-Type"] : "";
                if (contentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (!TryParseMultipartUpload(req.Body, contentType, out fileName, out fileBytes))
                    {
                        SendJsonResponse(ns, 400, "Bad Request", new { error = "No se pudo procesar el formulario multipart/form-data." });
                        return;
                    }
                }
                else if (req.Headers.ContainsKey("X-File-Name"))
                {
                    // The header value is percent-decoded, so a name such as "Toque%20final.mp3"
                    // becomes "Toque final.mp3" before validation.
                    fileName = Uri.UnescapeDataString(req.Headers["X-File-Name"]);
                    fileBytes = req.Body;
                }
                else
                {
                    var body = ParseJsonBody(req);
                    fileName = GetStr(body, "fileName");
                    if (string.IsNullOrEmpty(fileName)) fileName = GetStr(body, "originalName");
                    if (string.IsNullOrEmpty(fileName)) fileName = GetStr(body, "name");

                    string base64 = GetStr(body, "dataBase64");
                    if (string.IsNullOrEmpty(base64)) base64 = GetStr(body, "base64Data");
                    if (string.IsNullOrEmpty(base64)) base64 = GetStr(body, "data");
                    if (string.IsNullOrEmpty(base64)) base64 = GetStr(body, "base64");
                    if (string.IsNullOrEmpty(base64)) base64 = GetStr(body, "content");

                    if (!string.IsNullOrEmpty(base64))
                    {
                        // Strips a data URL prefix. "data:audio/mpeg;base64,AAAA" leaves "AAAA". A
                        // string with a comma but no "data:" prefix is decoded as it stands, and
                        // the decode will fail.
                        int commaIdx = base64.IndexOf(',');
                        if (commaIdx >= 0 && base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        {
                            base64 = base64.Substring(commaIdx + 1);
                        }
                        try
                        {
                            fileBytes = Convert.FromBase64String(base64.Trim());
                        }
                        catch
                        {
                            SendJsonResponse(ns, 400, "Bad Request", new { error = "Codificación Base64 inválida." });
                            return;
                        }
                    }
                }

                // A JSON body without any data alias leaves fileBytes null, and the validator
                // receives it that way. The stored name and extension come from the validator's
                // outputs, not from the raw fileName.
                string cleanName, safeExtension, err;
                if (!Security.ValidateAudioUpload(fileName, fileBytes, out cleanName, out safeExtension, out err))
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_UPLOAD_REJECT", "Rechazada subida de archivo '" + (fileName ?? "null") + "': " + err, req.ClientIp);
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }

                var saved = Database.SaveUploadedAudio(cleanName, safeExtension, fileBytes, currentUser.username);
                Database.AddAuditLog(currentUser.username, currentUser.role, "AUDIO_UPLOAD", "Subido archivo de audio '" + saved.originalName + "' (" + saved.sizeBytes + " bytes)", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new
                {
                    ok = true,
                    id = saved.id,
                    fileName = saved.fileName,
                    originalName = saved.originalName,
                    sizeBytes = saved.sizeBytes,
                    uploadedBy = saved.uploadedBy,
                    uploadedAt = saved.uploadedAt,
                    audio = saved
                });
                return;
            }

            // Path.GetFileName drops any directory part of the stored file name, so the lookup
            // stays inside AudioDir. The type is audio/mpeg for .mp3, audio/ogg for .ogg, and
            // audio/wav for anything else. The whole file is read into memory and sent in one
            // response, with no support for byte ranges.
            if (method == "GET" && path.StartsWith("/api/audio/stream/", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/audio/stream/".Length).Trim('/');
                var audio = Database.GetAudioById(idPart);
                if (audio == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Audio no encontrado." });
                    return;
                }

                string fName = Path.GetFileName(audio.fileName ?? "");
                string filePath = Path.Combine(Database.AudioDir, fName);
                if (!File.Exists(filePath))
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Archivo físico no encontrado." });
                    return;
                }

                string ext = Path.GetExtension(audio.fileName).ToLowerInvariant();
                string contentType = "audio/wav";
                if (ext == ".mp3") contentType = "audio/mpeg";
                else if (ext == ".ogg") contentType = "audio/ogg";

                byte[] data = File.ReadAllBytes(filePath);
                SendBinaryResponse(ns, 200, "OK", contentType, data);
                return;
            }

            // Admin only. GET stream requests were handled above, so this prefix only sees DELETE.
            if (method == "DELETE" && path.StartsWith("/api/audio/", StringComparison.OrdinalIgnoreCase))
            {
                if (!isAdmin)
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Intento no autorizado de borrar archivo de audio.", req.ClientIp);
                    SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. Solo el Administrador puede eliminar archivos de audio." });
                    return;
                }

                string idPart = path.Substring("/api/audio/".Length).Trim('/');
                string err;
                bool ok = Database.DeleteAudioFile(idPart, out err);
                if (!ok)
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "AUDIO_DELETE", "Eliminado audio ID " + idPart, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            // Open to every authenticated role. A missing trackIds gives an empty list, and
            // shuffle defaults to true when absent or not a boolean.
            if (method == "POST" && string.Equals(path, "/api/playlists", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string name = GetStr(body, "name");
                var tracks = ParseStringList(body.ContainsKey("trackIds") ? body["trackIds"] : null);
                bool shuffle = GetBool(body, "shuffle", true);
                var pl = Database.CreatePlaylist(name, tracks, shuffle);
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYLIST_CREATE", "Creada lista '" + pl.name + "'", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = pl.id, name = pl.name, trackIds = pl.trackIds, shuffle = pl.shuffle, playlist = pl });
                return;
            }

            // trackIds is null when absent, so UpdatePlaylist can leave the tracks unchanged.
            // shuffle has no such marker and is sent as true when omitted. A missing name is sent
            // as "".
            if (method == "PUT" && path.StartsWith("/api/playlists/", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/playlists/".Length).Trim('/');
                var body = ParseJsonBody(req);
                string name = GetStr(body, "name");
                List<string> tracks = body.ContainsKey("trackIds") ? ParseStringList(body["trackIds"]) : null;
                bool shuffle = GetBool(body, "shuffle", true);
                string err;
                var pl = Database.UpdatePlaylist(idPart, name, tracks, shuffle, out err);
                if (pl == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYLIST_UPDATE", "Actualizada lista '" + pl.name + "'", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = pl.id, name = pl.name, trackIds = pl.trackIds, shuffle = pl.shuffle, playlist = pl });
                return;
            }

            // Admin only, even though creating and updating playlists is open to every role.
            if (method == "DELETE" && path.StartsWith("/api/playlists/", StringComparison.OrdinalIgnoreCase))
            {
                if (!isAdmin)
                {
                    Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Intento no autorizado de borrar playlist.", req.ClientIp);
                    SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. Solo el Administrador puede eliminar listas de reproducción." });
                    return;
                }

                string idPart = path.Substring("/api/playlists/".Length).Trim('/');
                bool ok = Database.DeletePlaylist(idPart);
                if (!ok)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Lista no encontrada." });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYLIST_DELETE", "Eliminada lista ID " + idPart, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            // Role gate. Every route below needs admin, and a non-admin is audited and refused
            // here even for paths that do not exist.
            if (!isAdmin)
            {
                Database.AddAuditLog(currentUser.username, currentUser.role, "SECURITY_RBAC_DENY", "Acceso denegado a " + method + " " + path, req.ClientIp);
                SendJsonResponse(ns, 403, "Forbidden", new { error = "Permiso denegado. Esta operación requiere privilegios de Administrador." });
                return;
            }

            // activeProfileId takes precedence over profileId, and null means "no change".
            // systemEnabled becomes null when absent. When present but not a boolean it becomes
            // true, because of GetBool's default.
            if (method == "PUT" && string.Equals(path, "/api/settings/profile", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string pid = body.ContainsKey("activeProfileId") ? GetStr(body, "activeProfileId") : (body.ContainsKey("profileId") ? GetStr(body, "profileId") : null);
                bool? enabled = body.ContainsKey("systemEnabled") ? (bool?)GetBool(body, "systemEnabled", true) : null;
                Database.UpdateSystemSettings(pid, enabled);
                Database.AddAuditLog(currentUser.username, currentUser.role, "SETTINGS_UPDATE", "Perfil activo: " + (pid ?? "(sin cambio)") + ", Sistema habilitado: " + (enabled.HasValue ? enabled.Value.ToString() : "(sin cambio)"), req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            if (method == "POST" && string.Equals(path, "/api/profiles", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string name = GetStr(body, "name");
                string desc = GetStr(body, "description");
                var prof = Database.CreateProfile(name, desc);
                Database.AddAuditLog(currentUser.username, currentUser.role, "PROFILE_CREATE", "Creado perfil '" + prof.name + "'", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = prof.id, profile = prof });
                return;
            }

            // startDate and endDate are passed as raw strings. GetStr turns missing values into
            // "".
            if (method == "POST" && string.Equals(path, "/api/holidays", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string name = GetStr(body, "name");
                string start = GetStr(body, "startDate");
                string end = GetStr(body, "endDate");
                var holiday = Database.CreateHoliday(name, start, end);
                Database.AddAuditLog(currentUser.username, currentUser.role, "HOLIDAY_CREATE", "Festivo '" + holiday.name + "' (" + holiday.startDate + " a " + holiday.endDate + ")", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = holiday.id, holiday = holiday });
                return;
            }

            // Responds 200 and writes an audit entry without looking at any result from
            // DeleteHoliday.
            if (method == "DELETE" && path.StartsWith("/api/holidays/", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/holidays/".Length).Trim('/');
                Database.DeleteHoliday(idPart);
                Database.AddAuditLog(currentUser.username, currentUser.role, "HOLIDAY_DELETE", "Eliminado festivo ID " + idPart, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            // With alarmId, the stored alarm plays, or 404 if it is unknown. Otherwise an ad hoc
            // alarm is built from the body with ParseAlarmFromDict defaults. Its id is "manual_"
            // followed by the first 6 of the 32 hex digits of a new GUID in "N" format.
            if (method == "POST" && string.Equals(path, "/api/playback/trigger", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string alarmId = GetStr(body, "alarmId");
                Alarm testAlarm = null;
                if (!string.IsNullOrEmpty(alarmId))
                {
                    testAlarm = Database.GetAlarmById(alarmId);
                    if (testAlarm == null)
                    {
                        SendJsonResponse(ns, 404, "Not Found", new { error = "Timbre no encontrado." });
                        return;
                    }
                }
                else
                {
                    testAlarm = ParseAlarmFromDict(body);
                    testAlarm.id = "manual_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    if (string.IsNullOrWhiteSpace(testAlarm.name)) testAlarm.name = "Disparo Manual";
                }

                string err;
                if (!AudioEngine.TriggerAlarm(testAlarm, "manual", out err))
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYBACK_MANUAL", "Disparo manual: " + testAlarm.name, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, playback = AudioEngine.GetStatus() });
                return;
            }

            // Accepts alertId or id. If both are missing, an empty string is passed to the lookup.
            if (method == "POST" && string.Equals(path, "/api/playback/emergency", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string alertId = GetStr(body, "alertId");
                if (string.IsNullOrEmpty(alertId)) alertId = GetStr(body, "id");

                var alert = Database.GetSpecialAlertById(alertId);
                if (alert == null)
                {
                    SendJsonResponse(ns, 404, "Not Found", new { error = "Alerta especial no encontrada." });
                    return;
                }

                string err;
                if (!AudioEngine.TriggerEmergency(alert, out err))
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYBACK_EMERGENCY", "ACTIVADA ALERTA ESPECIAL: " + alert.name, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, playback = AudioEngine.GetStatus() });
                return;
            }

            // The response includes the playback status read right after Stop returns.
            if (method == "POST" && string.Equals(path, "/api/playback/stop", StringComparison.OrdinalIgnoreCase))
            {
                AudioEngine.Stop();
                Database.AddAuditLog(currentUser.username, currentUser.role, "PLAYBACK_STOP", "Detenida reproducción en curso manualmente.", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, playback = AudioEngine.GetStatus() });
                return;
            }

            if (method == "GET" && string.Equals(path, "/api/users", StringComparison.OrdinalIgnoreCase))
            {
                SendJsonResponse(ns, 200, "OK", new { users = Database.GetUsersDto() });
                return;
            }

            // Username, display name, role and password go to CreateUser unchecked here. Missing
            // fields arrive as "", and a null result becomes 400 with Database's message.
            if (method == "POST" && string.Equals(path, "/api/users", StringComparison.OrdinalIgnoreCase))
            {
                var body = ParseJsonBody(req);
                string un = GetStr(body, "username");
                string dn = GetStr(body, "displayName");
                string role = GetStr(body, "role");
                string pass = GetStr(body, "password");
                string err;
                var u = Database.CreateUser(un, dn, role, pass, out err);
                if (u == null)
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "USER_CREATE", "Creado usuario '" + u.username + "' con rol '" + u.role + "'", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = u.id, user = u.ToDto() });
                return;
            }

            // Missing fields are sent as "", so UpdateUser decides whether an empty password or
            // role means "keep the current value".
            if (method == "PUT" && path.StartsWith("/api/users/", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/users/".Length).Trim('/');
                var body = ParseJsonBody(req);
                string dn = GetStr(body, "displayName");
                string role = GetStr(body, "role");
                string pass = GetStr(body, "password");
                string err;
                var u = Database.UpdateUser(idPart, dn, role, pass, out err);
                if (u == null)
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "USER_UPDATE", "Actualizado usuario '" + u.username + "' (" + u.role + ")", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true, id = u.id, user = u.ToDto() });
                return;
            }

            // Failures, such as an unknown id, come back from DeleteUser as false with a message
            // and are reported as 400, not 404.
            if (method == "DELETE" && path.StartsWith("/api/users/", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/users/".Length).Trim('/');
                string err;
                bool ok = Database.DeleteUser(idPart, out err);
                if (!ok)
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "USER_DELETE", "Eliminado usuario ID " + idPart, req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            // Returns at most 200 entries, which is the count passed to GetRecentLogs.
            if (method == "GET" && string.Equals(path, "/api/logs", StringComparison.OrdinalIgnoreCase))
            {
                SendJsonResponse(ns, 200, "OK", new { logs = Database.GetRecentLogs(200) });
                return;
            }

            // Content-Disposition makes browsers save the response as timbre_backup.json instead
            // of displaying it.
            if (method == "GET" && string.Equals(path, "/api/backup/export", StringComparison.OrdinalIgnoreCase))
            {
                string json = Database.ExportBackupJson();
                byte[] outBytes = Encoding.UTF8.GetBytes(json);
                var hdr = new Dictionary<string, string> { { "Content-Disposition", "attachment; filename=\"timbre_backup.json\"" } };
                SendBinaryResponse(ns, 200, "OK", "application/json; charset=utf-8", outBytes, hdr);
                return;
            }

            // Accepts either the backup JSON as the whole body or a wrapper object whose
            // configJson string holds it, and the wrapper wins. ParseJsonBody runs in both cases,
            // so a body that is not valid JSON throws before ImportBackupJson is reached.
            if (method == "POST" && string.Equals(path, "/api/backup/import", StringComparison.OrdinalIgnoreCase))
            {
                string jsonStr = Encoding.UTF8.GetString(req.Body);
                var body = ParseJsonBody(req);
                if (body.ContainsKey("configJson") && body["configJson"] is string)
                {
                    jsonStr = (string)body["configJson"];
                }

                string err;
                if (!Database.ImportBackupJson(jsonStr, out err))
                {
                    SendJsonResponse(ns, 400, "Bad Request", new { error = err });
                    return;
                }
                Database.AddAuditLog(currentUser.username, currentUser.role, "BACKUP_IMPORT", "Importada copia de seguridad del sistema.", req.ClientIp);
                SendJsonResponse(ns, 200, "OK", new { ok = true });
                return;
            }

            SendJsonResponse(ns, 404, "Not Found", new { error = "Endpoint no encontrado: " + path });
        }

        /// <summary>
        /// Reads only the first part of a multipart body. Example: for "multipart/form-data;
        /// boundary=XyZ" the delimiter is "--XyZ". The part headers run from the first delimiter to
        /// the first blank line after it, and the name comes from filename="...". The content runs
        /// from after that blank line up to the next delimiter. A part without a filename returns
        /// true with fileName "".
        /// </summary>
        private static bool TryParseMultipartUpload(byte[] body, string contentTypeHeader, out string fileName, out byte[] fileBytes)
        {
            fileName = "";
            fileBytes = null;

            int bIdx = contentTypeHeader.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (bIdx < 0) return false;
            // 9 is the length of "boundary=". Everything after it to the end of the header is
            // taken, then surrounding quotes are trimmed.
            string boundary = contentTypeHeader.Substring(bIdx + 9).Trim().Trim('"');
            byte[] boundaryBytes = Encoding.ASCII.GetBytes("--" + boundary);

            int startIdx = IndexOfBytes(body, boundaryBytes, 0);
            if (startIdx < 0) return false;

            byte[] headerSeparator = new byte[] { 13, 10, 13, 10 };
            int headerEnd = IndexOfBytes(body, headerSeparator, startIdx);
            if (headerEnd < 0) return false;

            string partHeaders = Encoding.UTF8.GetString(body, startIdx, headerEnd - startIdx);

            int fnIdx = partHeaders.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
            if (fnIdx >= 0)
            {
                int fnStart = fnIdx + 10;
                int fnEnd = partHeaders.IndexOf('"', fnStart);
                if (fnEnd > fnStart)
                {
                    fileName = partHeaders.Substring(fnStart, fnEnd - fnStart);
                }
            }

            int contentStart = headerEnd + 4;
            int nextBoundary = IndexOfBytes(body, boundaryBytes, contentStart);
            if (nextBoundary < 0) return false;

            // Drops the CRLF that comes before the next delimiter. Example: content starting at
            // byte 100 with the delimiter at 152 gives contentEnd 150 and 50 bytes. If content and
            // delimiter are less than two bytes apart, the end snaps to the delimiter.
            int contentEnd = nextBoundary - 2;
            if (contentEnd < contentStart) contentEnd = nextBoundary;

            int len = contentEnd - contentStart;
            fileBytes = new byte[len];
            Buffer.BlockCopy(body, contentStart, fileBytes, 0, len);

            return true;
        }

        /// <summary>
        /// Plain byte-by-byte search that returns the first index at or after startIndex where
        /// needle matches. It returns -1 for an empty needle, a haystack shorter than the needle, a
        /// start past the last possible position, or no match.
        /// </summary>
        private static int IndexOfBytes(byte[] haystack, byte[] needle, int startIndex)
        {
            if (needle.Length == 0 || haystack.Length < needle.Length) return -1;
            for (int i = startIndex; i <= haystack.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Builds a complete alarm from a possibly partial body, filling defaults: days 1 to 5,
        /// enabled true, duration 15 seconds, offset 0, volume 100, fade true. type becomes
        /// "playlist" only for that exact lowercase string and "single" otherwise. durationMode
        /// likewise becomes "until_next" or "fixed". time is copied raw, without normalization.
        /// </summary>
        private static Alarm ParseAlarmFromDict(Dictionary<string, object> d)
        {
            var a = new Alarm();
            a.profileId = GetStr(d, "profileId");
            a.name = GetStr(d, "name");
            a.time = GetStr(d, "time");
            a.days = d.ContainsKey("days") ? ParseIntList(d["days"]) : new List<int> { 1, 2, 3, 4, 5 };
            a.enabled = GetBool(d, "enabled", true);
            a.type = GetStr(d, "type") == "playlist" ? "playlist" : "single";
            a.audioId = GetStr(d, "audioId");
            a.playlistId = GetStr(d, "playlistId");
            a.durationMode = GetStr(d, "durationMode") == "until_next" ? "until_next" : "fixed";
            a.durationSeconds = GetInt(d, "durationSeconds", 15);
            a.startOffsetSeconds = GetInt(d, "startOffsetSeconds", 0);
            a.volume = GetInt(d, "volume", 100);
            a.fadeInOut = GetBool(d, "fadeInOut", true);
            return a;
        }

        /// <summary>
        /// Missing keys and null values both give "". Numbers and booleans are converted with
        /// Convert.ToString, so JSON true becomes "True".
        /// </summary>
        private static string GetStr(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return "";
            return Convert.ToString(d[key]);
        }
        /// <summary>
        /// A JSON 15 or "15" gives 15. A value such as 15.5 formats as "15.5", fails int.TryParse,
        /// and returns defaultVal, as does any other non-integer text.
        /// </summary>
        private static int GetInt(Dictionary<string, object> d, string key, int defaultVal)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return defaultVal;
            int v;
            if (int.TryParse(Convert.ToString(d[key]), out v)) return v;
            return defaultVal;
        }
        /// <summary>
        /// JSON true arrives as a bool and formats as "True", which bool.TryParse accepts, and so
        /// do the strings "true" or "FALSE". Values such as 1 or "yes" fall back to defaultVal.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> d, string key, bool defaultVal)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return defaultVal;
            bool v;
            if (bool.TryParse(Convert.ToString(d[key]), out v)) return v;
            return defaultVal;
        }

        /// <summary>
        /// Accepts any non-string sequence, such as the object[] a JSON array deserializes to. It
        /// keeps only integers from 1 to 7 and keeps duplicates. Example: ["1", 3, 9, null] gives
        /// [1, 3]. A string or a non-sequence gives an empty list.
        /// </summary>
        private static List<int> ParseIntList(object obj)
        {
            var outList = new List<int>();
            var enm = obj as System.Collections.IEnumerable;
            if (enm != null && !(obj is string))
            {
                foreach (var item in enm)
                {
                    if (item != null)
                    {
                        int v;
                        if (int.TryParse(Convert.ToString(item), out v))
                        {
                            if (v >= 1 && v <= 7) outList.Add(v);
                        }
                    }
                }
            }
            return outList;
        }

        /// <summary>
        /// Null items are skipped, and every other item is kept as its Convert.ToString text,
        /// duplicates included. A lone string is not split into characters, and it yields an empty
        /// list.
        /// </summary>
        private static List<string> ParseStringList(object obj)
        {
            var outList = new List<string>();
            var enm = obj as System.Collections.IEnumerable;
            if (enm != null && !(obj is string))
            {
                foreach (var item in enm)
                {
                    if (item != null)
                    {
                        outList.Add(Convert.ToString(item));
                    }
                }
            }
            return outList;
        }

        /// <summary>
        /// Maps "/" to index.html, strips leading slashes and backslashes, and turns '/' into the
        /// platform separator. Example on Windows: "/css/app.css" becomes "css\app.css" under the
        /// web root. Paths containing "..", a colon or a root are refused. The resolved full path
        /// must also still lie under the web root.
        /// </summary>
        private static void ServeStaticFile(NetworkStream ns, ParsedHttpRequest req)
        {
            string path = req.Path;
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                path = "/index.html";
            }

            path = path.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);

            if (path.Contains("..") || path.Contains(":") || Path.IsPathRooted(path))
            {
                SendJsonResponse(ns, 403, "Forbidden", new { error = "Ruta inválida." });
                return;
            }

            // Adding the separator to the root means a sibling directory sharing the root's name
            // as a prefix, such as "www2" next to "www", does not pass the StartsWith test.
            string baseNorm = _wwwDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(_wwwDir, path));

            if (!fullPath.StartsWith(baseNorm, StringComparison.OrdinalIgnoreCase))
            {
                SendJsonResponse(ns, 403, "Forbidden", new { error = "Ruta inválida." });
                return;
            }

            if (!File.Exists(fullPath))
            {
                SendJsonResponse(ns, 404, "Not Found", new { error = "Recurso no encontrado." });
                return;
            }

            // Unknown extensions are sent as application/octet-stream. Together with the nosniff
            // header, browsers do not guess another type for them.
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            string contentType = "application/octet-stream";
            if (ext == ".html") contentType = "text/html; charset=utf-8";
            else if (ext == ".css") contentType = "text/css; charset=utf-8";
            else if (ext == ".js") contentType = "application/javascript; charset=utf-8";
            else if (ext == ".json") contentType = "application/json; charset=utf-8";
            else if (ext == ".svg") contentType = "image/svg+xml";
            else if (ext == ".png") contentType = "image/png";
            else if (ext == ".jpg" || ext == ".jpeg") contentType = "image/jpeg";
            else if (ext == ".gif") contentType = "image/gif";
            else if (ext == ".webp") contentType = "image/webp";
            else if (ext == ".ico") contentType = "image/x-icon";

            // The whole file is read into memory and sent with an exact Content-Length.
            byte[] fileData = File.ReadAllBytes(fullPath);
            SendBinaryResponse(ns, 200, "OK", contentType, fileData);
        }

        /// <summary>
        /// Every JSON reply, error bodies included, goes through the same serializer limits and the
        /// same fixed header set in SendBinaryResponse.
        /// </summary>
        private static void SendJsonResponse(NetworkStream ns, int statusCode, string statusText, object payload)
        {
            var ser = CreateSerializer();
            string json = ser.Serialize(payload);
            byte[] body = Encoding.UTF8.GetBytes(json);
            SendBinaryResponse(ns, statusCode, statusText, "application/json; charset=utf-8", body);
        }

        /// <summary>
        /// Writes the status line, the fixed header set, any extra headers and a blank line, then
        /// the body. Content-Length is taken from the byte array, and a null body is sent as zero
        /// bytes. Connection: close matches HandleClient, which closes the socket after one
        /// response.
        /// </summary>
        private static void SendBinaryResponse(NetworkStream ns, int statusCode, string statusText, string contentType, byte[] body, Dictionary<string, string> extraHeaders = null)
        {
            if (body == null) body = new byte[0];

            var sb = new StringBuilder();
            sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", statusCode, statusText);
            sb.AppendFormat("Content-Type: {0}\r\n", contentType);
            sb.AppendFormat("Content-Length: {0}\r\n", body.Length);
            sb.Append("X-Content-Type-Options: nosniff\r\n");
            sb.Append("X-Frame-Options: DENY\r\n");
            // Limits scripts, connections and frames to this server's own origin. Inline styles
            // are allowed, and images and media may also come from data: and blob: URLs.
            sb.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; media-src 'self' blob: data:; connect-src 'self'; frame-ancestors 'none'\r\n");
            sb.Append("Referrer-Policy: no-referrer\r\n");
            // Every response is marked not to be cached, including static files and streamed
            // audio.
            sb.Append("Cache-Control: no-store, no-cache, must-revalidate\r\n");
            sb.Append("Connection: close\r\n");

            if (extraHeaders != null)
            {
                foreach (var kv in extraHeaders)
                {
                    sb.AppendFormat("{0}: {1}\r\n", kv.Key, kv.Value);
                }
            }
            sb.Append("\r\n");

            byte[] headerData = Encoding.UTF8.GetBytes(sb.ToString());
            ns.Write(headerData, 0, headerData.Length);
            if (body.Length > 0)
            {
                ns.Write(body, 0, body.Length);
            }
            // Flushing before returning matters because HandleClient closes the stream and client
            // right after this call.
            ns.Flush();
        }
    }
}
