// Replacement of the video service's API: an HTTP server on 127.0.0.1 serving the project's own JSON protocol from a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ApiServer
{
    /// <summary>
    /// Endpoints (JSON; X-Auth-Token = the sign-in token, X-Device-Id = the client's install id):
    /// GET /api/configuration; POST /api/login {email,password}; GET /api/me; GET /api/videos; GET /api/videos/{id};
    /// GET /api/videos/{id}/drmtoken; GET /api/videos/{id}/suggestions; GET /api/playlists; GET /api/lastplayed;
    /// POST /api/tracking/player {type,videoId,position}; POST /api/tracking/download {videoId};
    /// GET /files/{path} (Range requests give 206); GET /debug/pings; POST /debug/devices?email=E&amp;limit=N.
    /// Errors: {"error": "invalid_credentials" | "invalid_token" | "device_limit" | "not_found"}.
    /// "{host}" in the data file stands for this server's address.
    /// </summary>
    public class Server
    {
        HttpListener listener;
        XElement data;
        string files;
        readonly Dictionary<string, XElement> tokens = new Dictionary<string, XElement>();
        readonly XElement pings = Array();

        public void Start(int port, string dataFile)
        {
            var host = "http://127.0.0.1:" + port;
            data = Parse(File.ReadAllText(dataFile).Replace("{host}", host));
            files = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "files");
            foreach (var user in Users.Where(u => u.Element("token") != null))
            {
                tokens[(string)user.Element("token")] = user;
            }
            listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    Task.Run(() => Handle(context)).ContinueWith(t => t.Exception);
                }
            }).ContinueWith(t => t.Exception);
        }

        public void Stop()
        {
            listener.Close();
        }

        IEnumerable<XElement> Users => data.Element("users").Elements();

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath;
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
                if (path.StartsWith("/files/"))
                {
                    ServeFile(request, response, path.Substring(7));
                    return;
                }
                var body = request.HasEntityBody ? Parse(new StreamReader(request.InputStream).ReadToEnd()) : null;
                int status;
                XElement answer;
                lock (data)
                {
                    status = Api(request, path.TrimEnd('/').Split('/').Skip(1).ToArray(), body, out answer);
                }
                response.StatusCode = status;
                response.ContentType = "application/json";
                var bytes = ToJson(answer ?? new XElement("root", new XAttribute("type", "null")));
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        int Api(HttpListenerRequest request, string[] p, XElement body, out XElement answer)
        {
            var route = request.HttpMethod + " " + string.Join("/", p.Take(3));
            answer = null;
            if (route == "GET api/configuration")
            {
                answer = data.Element("configuration");
                return 200;
            }
            if (route == "POST api/login")
            {
                var user = Users.FirstOrDefault(u => string.Equals((string)u.Element("email"), (string)body?.Element("email"), StringComparison.OrdinalIgnoreCase) && (string)u.Element("password") == (string)body.Element("password"));
                if (user == null)
                {
                    return Error(401, "invalid_credentials", out answer);
                }
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                answer = UserInfos(user);
                answer.Add(new XElement("token", token));
                return 200;
            }
            if (route == "GET debug/pings")
            {
                answer = pings;
                return 200;
            }
            if (route == "POST debug/devices")
            {
                var user = Users.First(u => (string)u.Element("email") == request.QueryString["email"]);
                user.SetElementValue("deviceLimit", request.QueryString["limit"]);
                return 200;
            }
            XElement me;
            if (!tokens.TryGetValue(request.Headers["X-Auth-Token"] ?? "", out me))
            {
                return Error(401, "invalid_token", out answer);
            }
            if (route == "GET api/me")
            {
                answer = UserInfos(me);
                return 200;
            }
            if (route.StartsWith("POST api/tracking"))
            {
                var ping = new XElement("item", new XAttribute("type", "object"), new XElement("user", (string)me.Element("email")), body.Elements());
                pings.Add(ping);
                var film = Film(me, (string)body.Element("videoId"));
                if (p[2] == "player" && film != null)
                {
                    film.SetElementValue("timecode", (int)(double)body.Element("position"));
                    me.SetElementValue("lastPlayed", (string)film.Element("id"));
                }
                return 200;
            }
            if (me.Element("devices") == null)
            {
                me.Add(new XElement("devices", new XAttribute("type", "array")));
            }
            var devices = me.Element("devices");
            var device = request.Headers["X-Device-Id"] ?? "unknown";
            if (devices.Elements().All(d => d.Value != device))
            {
                if (devices.Elements().Count() >= ((int?)me.Element("deviceLimit") ?? int.MaxValue))
                {
                    return Error(403, "device_limit", out answer);
                }
                devices.Add(new XElement("item", device));
            }
            if (route == "GET api/videos")
            {
                answer = Array(UserFilms(me).Select(f => FilmJson(f)));
                return 200;
            }
            if (route == "GET api/playlists")
            {
                answer = Array(me.Element("playlists")?.Elements().Select(pl => new XElement("item", new XAttribute("type", "object"), pl.Element("id"), pl.Element("name"),
                    Array(pl.Element("films").Elements().Select(id => FilmJson(Film(me, id.Value))), "videos"))));
                return 200;
            }
            if (route == "GET api/lastplayed")
            {
                var film = Film(me, (string)me.Element("lastPlayed"));
                answer = film == null ? null : FilmJson(film, "root");
                return 200;
            }
            var owned = p.Length > 2 ? Film(me, p[2]) : null;
            if (route.StartsWith("GET api/videos/") && owned != null)
            {
                var what = p.Length > 3 ? p[3] : "";
                if (what == "")
                {
                    answer = FilmJson(owned, "root");
                }
                else if (what == "drmtoken")
                {
                    answer = new XElement("root", "drm-" + p[2] + "-" + Guid.NewGuid().ToString("N"));
                }
                else if (what == "suggestions")
                {
                    answer = Array(data.Element("films").Elements().Where(f => (string)f.Element("id") != p[2]).Select(f => new XElement("item", new XAttribute("type", "object"),
                        f.Element("id"), f.Element("title"), f.Element("posterUrl"), new XElement("url", data.Element("configuration").Element("websiteUrl").Value.TrimEnd('/') + "/films/" + f.Element("id").Value))));
                }
                return answer == null ? Error(404, "not_found", out answer) : 200;
            }
            return Error(404, "not_found", out answer);
        }

        static int Error(int status, string error, out XElement answer)
        {
            answer = new XElement("root", new XAttribute("type", "object"), new XElement("error", error));
            return status;
        }

        static XElement UserInfos(XElement user)
        {
            return new XElement("root", new XAttribute("type", "object"), user.Element("email"), user.Element("name"), user.Element("parentalCode"));
        }

        IEnumerable<XElement> UserFilms(XElement user)
        {
            return user.Element("films")?.Elements() ?? Enumerable.Empty<XElement>();
        }

        XElement Film(XElement user, string id)
        {
            return UserFilms(user).FirstOrDefault(f => (string)f.Element("id") == id);
        }

        /// <summary>The catalogue film with the user's acquisition date, expiry (absolute, or expiresInHours from now) and time code.</summary>
        XElement FilmJson(XElement owned, string name = "item")
        {
            var film = new XElement(data.Element("films").Elements().First(f => (string)f.Element("id") == (string)owned.Element("id"))) { Name = name };
            film.Add(new XElement("acquisitionDate", (string)owned.Element("acquisitionDate")));
            var hours = (double?)owned.Element("expiresInHours");
            if (hours != null || owned.Element("expirationDate") != null)
            {
                film.Add(new XElement("expirationDate", hours == null ? (string)owned.Element("expirationDate") : DateTime.UtcNow.AddHours(hours.Value).ToString("o")));
            }
            foreach (var version in film.Element("versions").Elements())
            {
                version.SetElementValue("timecode", (int?)owned.Element("timecode") ?? 0);
                version.Element("timecode").SetAttributeValue("type", "number");
            }
            return film;
        }

        /// <summary>A file of the files folder, version.txt from the data's appVersion, a missing .xap generated (1,200,000 bytes).</summary>
        void ServeFile(HttpListenerRequest request, HttpListenerResponse response, string name)
        {
            var path = Path.GetFullPath(Path.Combine(files, Uri.UnescapeDataString(name)));
            Stream stream;
            if (name.EndsWith("version.txt") && data.Element("appVersion") != null)
            {
                stream = new MemoryStream(Encoding.ASCII.GetBytes((string)data.Element("appVersion")));
            }
            else if (!File.Exists(path) && name.EndsWith(".xap"))
            {
                stream = new MemoryStream(Enumerable.Range(0, 1200000).Select(i => (byte)(i * 7)).ToArray());
            }
            else if (!File.Exists(path) || !path.StartsWith(files))
            {
                response.StatusCode = 404;
                return;
            }
            else
            {
                stream = File.OpenRead(path);
            }
            using (stream)
            {
                long length = stream.Length, start = 0, end = length - 1;
                var range = request.Headers["Range"];
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentType = Path.GetExtension(path) == ".png" ? "image/png" : Path.GetExtension(path) == ".xml" ? "text/xml" : Path.GetExtension(path) == ".txt" ? "text/plain" : "application/octet-stream";
                if (range != null && range.StartsWith("bytes="))
                {
                    var parts = range.Substring(6).Split('-');
                    start = parts[0] == "" ? length - long.Parse(parts[1]) : long.Parse(parts[0]);
                    end = parts[0] != "" && parts[1] != "" ? Math.Min(long.Parse(parts[1]), length - 1) : length - 1;
                    if (start < 0 || start >= length || end < start)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
                }
                response.ContentLength64 = end - start + 1;
                stream.Position = start;
                var buffer = new byte[65536];
                for (long left = end - start + 1; left > 0;)
                {
                    var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                    if (left > 0)
                    {
                        System.Threading.Thread.Sleep(60); // paced, about 1 MB/s, so a download can be paused
                    }
                }
            }
        }

        static XElement Array(IEnumerable<XElement> items = null, string name = "root")
        {
            return new XElement(name, new XAttribute("type", "array"), items?.Select(i => new XElement(i) { Name = "item" }));
        }

        static XElement Parse(string json)
        {
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(reader);
            }
        }

        static byte[] ToJson(XElement element)
        {
            var stream = new MemoryStream();
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream))
            {
                new XElement(element) { Name = "root" }.WriteTo(writer);
            }
            return stream.ToArray();
        }
    }
}
