// Stand-in for the Spaces platform backend, the REST server that Melritec.Spaces.Platform.SpacesPlatformClient
// talks to: a small HTTP server (System.Net.HttpListener on this machine) that answers the
// client's requests from in-memory state seeded from a JSON file (PlatformSeed.cs), and serves the
// files it hands out URLs for (asset bundles, media files, thumbnails). See the README, "Stand-ins".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.StandIn
{
    public class PlatformServer
    {
        /// <summary>An error answer: its status and {"message": ...}.</summary>
        class ApiError : Exception
        {
            public readonly int status;
            public ApiError(int status, string message) : base(message) { this.status = status; }
        }

        /// <summary>Where the server's own lines go ("[Platform] mail to ...").</summary>
        public Action<string> Output = Console.WriteLine;

        /// <summary>The base URL the client uses, with trailing slash, e.g. http://127.0.0.1:8085/api/.</summary>
        public string BaseUrl { get; }

        readonly object gate = new object();
        readonly string seedFolder;
        readonly PlatformSeed state;
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly Dictionary<string, string> pendingKeys = new Dictionary<string, string>();
        readonly Dictionary<string, User> talritroJwts = new Dictionary<string, User>();
        /// <summary>Tracking events received at talritro/tracking, as posted.</summary>
        public readonly List<JObject> TrackingEvents = new List<JObject>();
        readonly Random random = new Random();
        int nextId = 1;
        HttpListener listener;
        Thread thread;

        /// <summary>A server for baseUrl (http://127.0.0.1:PORT/PATH/ or localhost), seeded from seedFile (null: empty).</summary>
        public PlatformServer(string baseUrl, string seedFile = null)
        {
            var uri = new Uri(baseUrl);
            string path = uri.AbsolutePath.EndsWith("/") ? uri.AbsolutePath : uri.AbsolutePath + "/";
            BaseUrl = uri.Scheme + "://" + uri.Host + ":" + uri.Port + path;
            if (string.IsNullOrEmpty(seedFile))
            {
                state = new PlatformSeed();
                seedFolder = Directory.GetCurrentDirectory();
            }
            else
            {
                seedFile = Path.GetFullPath(seedFile);
                state = JsonConvert.DeserializeObject<PlatformSeed>(File.ReadAllText(seedFile)) ?? new PlatformSeed();
                seedFolder = Path.GetDirectoryName(seedFile);
            }
            Prepare();
        }

        /// <summary>Starts listening on 127.0.0.1 (and localhost) at the base URL's port and path.</summary>
        public void Start()
        {
            var uri = new Uri(BaseUrl);
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + uri.Port + uri.AbsolutePath);
            listener.Prefixes.Add("http://localhost:" + uri.Port + uri.AbsolutePath);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "PlatformServer" };
            thread.Start();
            Output("[Platform] serving " + BaseUrl);
        }

        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            l?.Close();
        }

        void Serve()
        {
            HttpListener l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = l.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (gate)
                        Handle(context);
                }
                catch (Exception e)
                {
                    Output("[Platform] " + e.Message);
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        #region Seed

        string NewId(string kind) => kind + "-" + nextId++;

        /// <summary>Media ids have 32 characters, as the app expects (MediaWallContentManager loads no others).</summary>
        static string NewMediaId() => Guid.NewGuid().ToString("N");

        string NewCode(int length, string alphabet)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < length; i++) sb.Append(alphabet[random.Next(alphabet.Length)]);
            return sb.ToString();
        }

        void Prepare()
        {
            foreach (User user in state.users)
            {
                if (string.IsNullOrEmpty(user.uuid)) user.uuid = NewId("user");
                foreach (string token in user.tokens) tokens[token] = user;
            }
            foreach (Event ev in state.events)
                foreach (EventUser eu in ev.users)
                    state.users.Add(new User
                    {
                        uuid = NewId("user"), email = eu.email, username = eu.username,
                        unique_username = (eu.username ?? "").ToLowerInvariant(), org_name = ev.org_name,
                        eventOf = ev, eventUser = eu
                    });
            foreach (Workspace ws in state.workspaces)
            {
                if (string.IsNullOrEmpty(ws.identifier)) ws.identifier = NewId("workspace");
                ws.owner = UserRef(ws.owner)?.uuid ?? ws.owner;
                ws.members = ws.members.Select(m => UserRef(m)?.uuid ?? m).ToList();
            }
            foreach (Media m in state.media)
            {
                if (string.IsNullOrEmpty(m.identifier)) m.identifier = NewMediaId();
                m.owner = UserRef(m.owner)?.uuid ?? m.owner;
                if (m.file != null) m.bytes = File.ReadAllBytes(SeedPath(m.file));
                if (m.preview != null) m.previewBytes = File.ReadAllBytes(SeedPath(m.preview));
                if (m.mime_type == null) m.mime_type = MimeType(m.name ?? m.file);
            }
            foreach (Journal j in state.journals)
                j.owner = UserRef(j.owner)?.uuid ?? j.owner;
            foreach (SpaceItem s in state.spaces)
                if (string.IsNullOrEmpty(s.identifier)) s.identifier = NewId("space");
        }

        string SeedPath(string file) => Path.GetFullPath(Path.Combine(seedFolder, file));

        User UserRef(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            return state.users.FirstOrDefault(u => u.uuid == reference) ??
                   state.users.FirstOrDefault(u => u.email != null && string.Equals(u.email, reference, StringComparison.OrdinalIgnoreCase)) ??
                   state.users.FirstOrDefault(u => u.unique_username == reference);
        }

        static string MimeType(string name)
        {
            switch (Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".mp4": return "video/mp4";
                case ".webm": return "video/webm";
                case ".mp3": return "audio/mpeg";
                case ".wav": return "audio/wav";
                case ".ogg": return "audio/ogg";
                case ".pdf": return "application/pdf";
                case ".glb": return "model/gltf-binary";
                case ".gltf": return "model/gltf+json";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        #endregion Seed

        #region Requests

        class Request
        {
            public HttpListenerContext context;
            public string method;
            public string[] path;
            public JObject body;
            public string text;
            public User user;
            public bool guest;
            public string token;

            public string Str(string name) => body?[name]?.Type == JTokenType.Null ? null : (string)body?[name];
            public string Query(string name) => context.Request.QueryString[name];
        }

        void Handle(HttpListenerContext context)
        {
            string local = context.Request.Url.AbsolutePath;
            string prefix = new Uri(BaseUrl).AbsolutePath;
            string rest = local.StartsWith(prefix) ? local.Substring(prefix.Length) : local.TrimStart('/');
            var request = new Request
            {
                context = context,
                method = context.Request.HttpMethod,
                path = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray()
            };
            try
            {
                if (request.path.Length > 0 && request.path[0] == "files")
                {
                    ServeFile(request);
                    return;
                }
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request.text = reader.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(request.text))
                {
                    try
                    {
                        request.body = JToken.Parse(request.text) as JObject;
                    }
                    catch (JsonException)
                    {
                        throw new ApiError(400, "The body is not JSON");
                    }
                }
                string auth = context.Request.Headers["Authorization"];
                if (auth != null && auth.StartsWith("Bearer ")) request.token = auth.Substring("Bearer ".Length).Trim();
                if (request.token != null && tokens.TryGetValue(request.token, out User user)) request.user = user;
                else if (!string.IsNullOrEmpty(request.token) && request.token == state.guest_token) request.guest = true;
                Route(request);
            }
            catch (ApiError e)
            {
                Answer(context, e.status, new JObject { ["message"] = e.Message });
            }
        }

        static bool Is(Request r, string method, string pattern)
        {
            if (r.method != method) return false;
            string[] parts = pattern.Split('/');
            if (parts.Length != r.path.Length) return false;
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != "*" && parts[i] != r.path[i]) return false;
            return true;
        }

        void Route(Request r)
        {
            string[] p = r.path;
            // Without a login
            if (Is(r, "POST", "auth/register")) Register(r);
            else if (Is(r, "POST", "auth/finish-registration")) FinishRegistration(r);
            else if (Is(r, "POST", "auth/event-login")) EventLogin(r);
            else if (Is(r, "POST", "talritro/tracking")) Tracking(r);
            // Guests and users
            else if (Is(r, "GET", "content")) GetContent(Known(r), r);
            else if (Is(r, "GET", "content/*/asset-bundle")) { Known(r); Answer(r, "asset_bundle_url", BaseUrl + "files/bundles/" + Esc(FindContent(p[1]).assetBundleName)); }
            else if (Is(r, "GET", "spaces/*/asset-bundle")) { Known(r); Answer(r, "asset_bundle_url", BaseUrl + "files/bundles/" + Esc(FindSpace(p[1]).identifier)); }
            else if (Is(r, "GET", "content/*/thumbnail")) { Known(r); FindContent(p[1]); Answer(r, "thumbnail_url", BaseUrl + "files/thumbnails/content/" + Esc(p[1])); }
            else if (Is(r, "GET", "content/*/hash")) { Known(r); Answer(r, "hash", Hash(BundleFile(p[1]))); }
            else if (Is(r, "POST", "seminars/join")) JoinSeminar(Known(r), r);
            else if (Is(r, "GET", "media")) MediaList(Known(r), r);
            else if (Is(r, "GET", "media/*")) { User u = Known(r); Answer(r, "media_file_url", MediaFileUrl(Readable(u, p[1]))); }
            else if (Is(r, "GET", "media/*/thumbnail")) { Media m = Readable(Known(r), p[1]); Answer(r, "thumbnail_url", m.previewBytes == null ? null : BaseUrl + "files/thumbnails/media/" + Esc(m.identifier)); }
            else if (Is(r, "GET", "invite-codes/*")) InviteCode(Known(r), r, p[1]);
            else if (Is(r, "POST", "auth/talritro-jwt")) TalritroJwt(Known(r), r);
            else if (Is(r, "GET", "templates")) { Known(r); Answer(r, new JObject { ["templates"] = JArray.FromObject(state.templates) }); }
            // Users only
            else if (Is(r, "POST", "auth/logout")) Logout(Login(r), r);
            else if (Is(r, "GET", "users/me")) Answer(r, new JObject { ["app_user"] = AppUser(Login(r)) });
            else if (Is(r, "PUT", "users/me")) UpdateMe(Login(r), r);
            else if (Is(r, "POST", "users/validate")) Validate(Login(r), r);
            else if (Is(r, "PUT", "users/me/organization")) SwitchOrganization(Login(r), r);
            else if (Is(r, "GET", "users")) FindUsers(Login(r), r);
            else if (Is(r, "GET", "workspaces")) WorkspaceList(Login(r), r);
            else if (Is(r, "POST", "workspaces")) CreateWorkspace(Login(r), r);
            else if (Is(r, "GET", "workspaces/*")) { User u = Login(r); Workspace w = Visible(u, p[1]); Answer(r, new JObject { ["workspace"] = WorkspaceJson(w, u), ["app_users"] = new JArray(state.users.Where(m => w.members.Contains(m.uuid)).Select(AppUser)) }); }
            else if (Is(r, "PUT", "workspaces/*")) UpdateWorkspace(Login(r), r, p[1]);
            else if (Is(r, "DELETE", "workspaces/*")) DeleteWorkspace(Login(r), r, p[1]);
            else if (Is(r, "PUT", "workspaces/*/access")) WorkspaceAccess(Login(r), r, p[1]);
            else if (Is(r, "POST", "workspaces/*/invite-code")) NewInviteCode(Login(r), r, p[1]);
            else if (Is(r, "POST", "workspaces/*/snapshot")) PostSnapshot(Login(r), r, p[1]);
            else if (Is(r, "GET", "workspaces/*/snapshot")) GetSnapshot(Login(r), r, p[1]);
            else if (Is(r, "POST", "media")) CreateMedia(Login(r), r);
            else if (Is(r, "PUT", "media/*")) SetMediaPublic(Login(r), r, p[1]);
            else if (Is(r, "PUT", "media/*/preview")) SetMediaPreview(Login(r), r, p[1]);
            else if (Is(r, "GET", "journal")) GetJournal(Login(r), r);
            else if (Is(r, "PUT", "journal")) PutJournal(Login(r), r);
            else if (Is(r, "GET", "journal/export")) ExportJournal(Login(r), r);
            else throw new ApiError(404, "No endpoint " + r.method + " " + string.Join("/", p));
        }

        /// <summary>A known token: the user, or null for the guest token; else 401.</summary>
        static User Known(Request r)
        {
            if (r.user == null && !r.guest)
                throw new ApiError(401, string.IsNullOrEmpty(r.token) ? "Authorization required" : "Invalid token");
            return r.user;
        }

        /// <summary>A logged-in user's token; else 401.</summary>
        static User Login(Request r)
        {
            if (Known(r) == null) throw new ApiError(401, "Login required");
            return r.user;
        }

        static string Esc(string value) => Uri.EscapeDataString(value ?? "");

        static string Required(Request r, string name)
        {
            string value = r.Str(name);
            if (string.IsNullOrWhiteSpace(value)) throw new ApiError(400, name + " is required");
            return value.Trim();
        }

        void Answer(Request r, string field, string value) => Answer(r, new JObject { [field] = value });

        void Answer(Request r, JObject answer) => Answer(r.context, 200, answer);

        static void Answer(HttpListenerContext context, int status, JObject answer)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            Send(context, status, "application/json; charset=utf-8", bytes);
        }

        static void Send(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        static JObject Message(string message) => new JObject { ["message"] = message };

        #endregion Requests

        #region User

        JObject AppUser(User user)
        {
            Organization org = state.organizations.FirstOrDefault(o => o.name == user.org_name);
            var json = new JObject
            {
                ["username"] = user.username ?? "",
                ["unique_username"] = user.unique_username ?? "",
                ["email"] = user.email,
                ["uuid"] = user.uuid,
                ["rpm_avatar_id"] = user.rpm_avatar_id,
                ["campus_identifier"] = org?.campus_identifier,
                ["org_name"] = user.org_name,
                ["org_identifier"] = org?.identifier,
                ["member_organizations"] = new JArray(Organizations(user).ToArray())
            };
            if (user.eventOf != null)
            {
                Event ev = user.eventOf;
                json["event_user"] = new JObject
                {
                    ["event_role"] = user.eventUser.role,
                    ["event_code"] = ev.code,
                    ["event_room_token"] = ev.room_token,
                    ["event_campus_workspace_identifier"] = ev.campus_workspace_identifier,
                    ["event_campus_asset_bundle_identifier"] = ev.campus_asset_bundle_identifier,
                    ["event_locations"] = new JArray(ev.locations.Select(l => ContentJson(FindContent(l))))
                };
            }
            return json;
        }

        static IEnumerable<string> Organizations(User user)
        {
            var names = new List<string>(user.member_organizations);
            if (!string.IsNullOrEmpty(user.org_name) && !names.Contains(user.org_name)) names.Insert(0, user.org_name);
            return names;
        }

        string NewToken(User user)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = user;
            user.tokens.Add(token);
            return token;
        }

        void Register(Request r)
        {
            string email = Required(r, "email");
            if (!email.Contains("@") || email.StartsWith("@") || email.EndsWith("@")) throw new ApiError(400, "Invalid email address");
            string key;
            do key = NewCode(6, "0123456789"); while (pendingKeys.ContainsKey(key));
            pendingKeys[key] = email;
            // No mail is sent, although the answer says one was: the key goes only to Output,
            // where a test or the console must read it to call auth/finish-registration.
            Output("[Platform] mail to " + email + ": registration key " + key);
            Answer(r, Message("A key has been sent to " + email));
        }

        void FinishRegistration(Request r)
        {
            string key = Required(r, "key");
            if (!pendingKeys.TryGetValue(key, out string email)) throw new ApiError(400, "Invalid key");
            pendingKeys.Remove(key);
            User user = state.users.FirstOrDefault(u => u.eventOf == null && string.Equals(u.email, email, StringComparison.OrdinalIgnoreCase));
            bool created = user == null;
            if (created)
            {
                user = new User { uuid = NewId("user"), email = email, username = "", unique_username = "" };
                state.users.Add(user);
            }
            Answer(r, new JObject
            {
                ["message"] = created ? "Registered" : "Logged in",
                ["token"] = NewToken(user),
                ["app_user"] = AppUser(user)
            });
        }

        void EventLogin(Request r)
        {
            string code = Required(r, "event_code"), name = Required(r, "username"), loginCode = Required(r, "login_code");
            User user = state.users.FirstOrDefault(u => u.eventOf != null && u.eventOf.code == code &&
                                                        string.Equals(u.eventUser.username, name, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.eventUser.login_code != loginCode)
                throw new ApiError(401, state.events.Any(e => e.code == code) ? "Wrong username or login code" : "Unknown event code");
            Answer(r, new JObject { ["message"] = "Logged in", ["token"] = NewToken(user), ["app_user"] = AppUser(user) });
        }

        void Logout(User user, Request r)
        {
            bool all = r.body?["all_devices"]?.Type == JTokenType.Boolean && (bool)r.body["all_devices"];
            foreach (string token in all ? user.tokens.ToList() : new List<string> { r.token })
            {
                tokens.Remove(token);
                user.tokens.Remove(token);
            }
            Answer(r, Message(all ? "Logged out on all devices" : "Logged out"));
        }

        /// <summary>A talritro launch token (its own credential, named in the seed) traded for a talritro JWT; guests too.</summary>
        void TalritroJwt(User user, Request r)
        {
            if (!state.talritro_tokens.TryGetValue(Required(r, "token"), out string name)) throw new ApiError(401, "Invalid talritro token");
            // The value is a random string with a talritro. prefix, not a JWT of three
            // dot-separated base64url parts. Only this server's Tracking check accepts it, and a
            // client that tries to decode it as a JWT fails.
            string jwt = "talritro." + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            talritroJwts[jwt] = user;
            Answer(r, new JObject { ["talritro_jwt"] = jwt, ["talritro_username"] = name });
        }

        void Tracking(Request r)
        {
            if (r.token == null || !talritroJwts.ContainsKey(r.token)) throw new ApiError(401, "Invalid talritro token");
            if (r.body == null) throw new ApiError(400, "No tracking event");
            TrackingEvents.Add(r.body);
            Answer(r, Message("Tracked"));
        }

        static string NormalizeUnique(string value) =>
            new string((value ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-').ToArray());

        /// <summary>The names as they would be stored: trimmed, the unique one lowercased; 409 when taken.</summary>
        void CheckNames(User user, ref string username, ref string unique)
        {
            if (username != null)
            {
                username = username.Trim();
                if (username.Length == 0) throw new ApiError(400, "username must not be empty");
            }
            if (unique != null)
            {
                string normalized = NormalizeUnique(unique);
                if (normalized.Length == 0) throw new ApiError(400, "unique_username must not be empty");
                if (state.users.Any(u => u != user && u.unique_username == normalized)) throw new ApiError(409, "The unique username " + normalized + " is taken");
                unique = normalized;
            }
        }

        void UpdateMe(User user, Request r)
        {
            string username = r.Str("username"), unique = r.Str("unique_username");
            CheckNames(user, ref username, ref unique);
            if (username != null) user.username = username;
            if (unique != null) user.unique_username = unique;
            if (r.body?["rpm_avatar_id"] != null) user.rpm_avatar_id = r.Str("rpm_avatar_id");
            Answer(r, new JObject { ["message"] = "Updated", ["app_user"] = AppUser(user) });
        }

        void Validate(User user, Request r)
        {
            string username = r.Str("username") ?? "", unique = r.Str("unique_username") ?? "";
            CheckNames(user, ref username, ref unique);
            JObject json = AppUser(user);
            json["username"] = username;
            json["unique_username"] = unique;
            Answer(r, new JObject { ["message"] = "Valid", ["app_user"] = json });
        }

        void SwitchOrganization(User user, Request r)
        {
            string name = Required(r, "org_name");
            if (!Organizations(user).Contains(name)) throw new ApiError(403, "Not a member of " + name);
            user.org_name = name;
            Answer(r, new JObject { ["message"] = "Organization switched", ["org_name"] = name });
        }

        void FindUsers(User user, Request r)
        {
            string query = (r.Query("query") ?? "").Trim();
            var found = query.Length == 0 ? new List<User>() : state.users.Where(u =>
                (u.username ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (u.unique_username ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (u.email ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            Answer(r, new JObject { ["app_users"] = new JArray(found.Select(AppUser)) });
        }

        #endregion User

        #region Content

        ContentItem FindContent(string id) =>
            state.content.FirstOrDefault(c => c.assetBundleName == id) ?? throw new ApiError(404, "No content " + id);

        SpaceItem FindSpace(string id) =>
            state.spaces.FirstOrDefault(s => s.identifier == id) ?? throw new ApiError(404, "No space " + id);

        static JObject ContentJson(ContentItem c) => new JObject
        {
            ["locationName"] = c.locationName, ["description"] = c.description, ["assetBundleName"] = c.assetBundleName,
            ["singleUserOnly"] = c.singleUserOnly, ["loadMode"] = c.loadMode
        };

        /// <summary>The bundle file of a content or space identifier; 404 when there is none.</summary>
        string BundleFile(string id)
        {
            string file = state.content.FirstOrDefault(c => c.assetBundleName == id)?.bundle ??
                          state.spaces.FirstOrDefault(s => s.identifier == id)?.bundle;
            if (file == null || !File.Exists(SeedPath(file))) throw new ApiError(404, "No asset bundle " + id);
            return SeedPath(file);
        }

        static string Hash(string file)
        {
            using (MD5 md5 = MD5.Create())
                return Convert.ToHexString(md5.ComputeHash(File.ReadAllBytes(file))).ToLowerInvariant();
        }

        void GetContent(User user, Request r)
        {
            Organization org = state.organizations.FirstOrDefault(o => user != null && o.name == user.org_name);
            Answer(r, new JObject
            {
                ["content"] = new JArray(state.content.Select(ContentJson)),
                ["spaces"] = new JArray(state.spaces.Select(s => new JObject { ["identifier"] = s.identifier, ["name"] = s.name })),
                ["workspaces"] = new JArray(state.workspaces.Where(w => w.is_public || (user != null && (w.owner == user.uuid || w.members.Contains(user.uuid))))
                    .Select(w => WorkspaceJson(w, user))),
                ["org_name"] = user?.org_name,
                ["startRoomAssetBundleName"] = org?.startRoomAssetBundleName,
                ["startRoomLoadMode"] = org?.startRoomLoadMode ?? 0
            });
        }

        void JoinSeminar(User user, Request r)
        {
            string code = Required(r, "code");
            Seminar seminar = state.seminars.FirstOrDefault(s => string.Equals(s.code, code, StringComparison.OrdinalIgnoreCase)) ??
                              throw new ApiError(404, "No seminar with code " + code);
            Answer(r, new JObject
            {
                ["message"] = "Joined",
                ["seminar"] = new JObject
                {
                    ["assetBundleName"] = seminar.assetBundleName, ["locationName"] = seminar.locationName,
                    ["assetBundleLoadMode"] = seminar.assetBundleLoadMode, ["normcoreRoomName"] = seminar.normcoreRoomName
                }
            });
        }

        #endregion Content

        #region Workspaces

        JObject WorkspaceJson(Workspace w, User viewer)
        {
            User owner = state.users.FirstOrDefault(u => u.uuid == w.owner);
            bool own = viewer != null && viewer.uuid == w.owner;
            return new JObject
            {
                ["identifier"] = w.identifier, ["name"] = w.name, ["description"] = w.description,
                ["asset_bundle_identifier"] = w.asset_bundle_identifier,
                ["asset_bundle_access_key"] = own ? w.asset_bundle_access_key : null,
                ["is_public"] = w.is_public, ["owner_uuid"] = w.owner, ["owner_username"] = owner?.username,
                ["owner_unique_username"] = owner?.unique_username, ["invite_code"] = own ? w.invite_code : null
            };
        }

        Workspace FindWorkspace(string id) =>
            state.workspaces.FirstOrDefault(w => w.identifier == id) ?? throw new ApiError(404, "No workspace " + id);

        Workspace Visible(User user, string id)
        {
            Workspace w = FindWorkspace(id);
            if (!w.is_public && w.owner != user.uuid && !w.members.Contains(user.uuid)) throw new ApiError(403, "No access to workspace " + id);
            return w;
        }

        Workspace Owned(User user, string id)
        {
            Workspace w = FindWorkspace(id);
            if (w.owner != user.uuid) throw new ApiError(403, "Only the owner may change workspace " + id);
            return w;
        }

        void WorkspaceList(User user, Request r)
        {
            bool shared = r.Query("shared") == "true";
            var list = state.workspaces.Where(w => shared ? w.owner != user.uuid && w.members.Contains(user.uuid) : w.owner == user.uuid);
            Answer(r, new JObject { ["workspaces"] = new JArray(list.Select(w => WorkspaceJson(w, user))) });
        }

        void CreateWorkspace(User user, Request r)
        {
            string name = Required(r, "name"), bundle = Required(r, "asset_bundle_identifier");
            if (!state.content.Any(c => c.assetBundleName == bundle) && !state.spaces.Any(s => s.identifier == bundle))
                throw new ApiError(400, "No asset bundle " + bundle);
            var w = new Workspace
            {
                identifier = NewId("workspace"), name = name, description = r.Str("description") ?? "",
                asset_bundle_identifier = bundle, owner = user.uuid,
                asset_bundle_access_key = NewCode(12, "abcdefghijklmnopqrstuvwxyz0123456789")
            };
            state.workspaces.Add(w);
            Answer(r, new JObject { ["message"] = "Workspace created", ["workspace"] = WorkspaceJson(w, user) });
        }

        void UpdateWorkspace(User user, Request r, string id)
        {
            Workspace w = Owned(user, id);
            if (r.Str("name") != null) w.name = Required(r, "name");
            if (r.Str("description") != null) w.description = r.Str("description");
            if (r.body?["is_public"]?.Type == JTokenType.Boolean) w.is_public = (bool)r.body["is_public"];
            Answer(r, new JObject { ["message"] = "Workspace updated", ["workspace"] = WorkspaceJson(w, user) });
        }

        void DeleteWorkspace(User user, Request r, string id)
        {
            state.workspaces.Remove(Owned(user, id));
            Answer(r, Message("Workspace deleted"));
        }

        void WorkspaceAccess(User user, Request r, string id)
        {
            Workspace w = Owned(user, id);
            List<string> add = (r.body?["add"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
            List<string> remove = (r.body?["remove"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
            foreach (string uuid in add.Concat(remove))
                if (!state.users.Any(u => u.uuid == uuid)) throw new ApiError(400, "No user " + uuid);
            foreach (string uuid in add)
                if (uuid != w.owner && !w.members.Contains(uuid)) w.members.Add(uuid);
            w.members.RemoveAll(remove.Contains);
            Answer(r, new JObject { ["message"] = "Access updated", ["workspace"] = WorkspaceJson(w, user) });
        }

        void NewInviteCode(User user, Request r, string id)
        {
            Workspace w = Owned(user, id);
            string code;
            do code = NewCode(8, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"); while (state.workspaces.Any(x => x.invite_code == code));
            w.invite_code = code;
            Answer(r, new JObject { ["message"] = "Invite code created", ["workspace"] = WorkspaceJson(w, user) });
        }

        void InviteCode(User user, Request r, string code)
        {
            Workspace w = state.workspaces.FirstOrDefault(x => x.invite_code != null && string.Equals(x.invite_code, code, StringComparison.OrdinalIgnoreCase)) ??
                          throw new ApiError(404, "Invalid invite code");
            Answer(r, new JObject { ["message"] = "Valid invite code", ["workspace"] = WorkspaceJson(w, user) });
        }

        void PostSnapshot(User user, Request r, string id)
        {
            Workspace w = FindWorkspace(id);
            if (w.owner != user.uuid && !w.members.Contains(user.uuid)) throw new ApiError(403, "No write access to workspace " + id);
            if (r.body == null) throw new ApiError(400, "The snapshot is not a JSON object");
            w.snapshot = r.body;
            Answer(r, Message("Snapshot saved"));
        }

        void GetSnapshot(User user, Request r, string id)
        {
            Workspace w = Visible(user, id);
            if (w.snapshot == null) throw new ApiError(404, "No snapshot for workspace " + id);
            Send(r.context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(w.snapshot.ToString(Formatting.None)));
        }

        #endregion Workspaces

        #region Media

        Media FindMedia(string id) =>
            state.media.FirstOrDefault(m => m.identifier == id) ?? throw new ApiError(404, "No media object " + id);

        Media Readable(User user, string id)
        {
            Media m = FindMedia(id);
            if (!m.is_public && (user == null || m.owner != user.uuid)) throw new ApiError(403, "No access to media object " + id);
            return m;
        }

        Media OwnedMedia(User user, string id)
        {
            Media m = FindMedia(id);
            if (m.owner != user.uuid) throw new ApiError(403, "Only the owner may change media object " + id);
            return m;
        }

        string MediaFileUrl(Media m) => BaseUrl + "files/media/" + Esc(m.identifier) + "/" + Esc(string.IsNullOrEmpty(m.name) ? m.identifier : m.name);

        void MediaList(User user, Request r)
        {
            var list = state.media.Where(m => user != null ? m.owner == user.uuid : m.is_public);
            Answer(r, new JObject
            {
                ["media_objects"] = new JArray(list.Select(m => new JObject
                {
                    ["identifier"] = m.identifier, ["name"] = m.name, ["description"] = m.description,
                    ["mime_type"] = m.mime_type, ["is_public"] = m.is_public
                }))
            });
        }

        static byte[] Base64(Request r, string field)
        {
            try
            {
                return Convert.FromBase64String(r.Str(field) ?? "");
            }
            catch (FormatException)
            {
                throw new ApiError(400, field + " is not base64");
            }
        }

        void CreateMedia(User user, Request r)
        {
            string name = Required(r, "name");
            byte[] bytes = Base64(r, "file");
            if (bytes.Length == 0) throw new ApiError(400, "file is empty");
            var m = new Media
            {
                identifier = NewMediaId(), name = name, description = r.Str("description") ?? "", mime_type = MimeType(name),
                owner = user.uuid, bytes = bytes
            };
            state.media.Add(m);
            Answer(r, new JObject { ["message"] = "Media object created", ["media_object"] = new JObject { ["identifier"] = m.identifier } });
        }

        void SetMediaPublic(User user, Request r, string id)
        {
            Media m = OwnedMedia(user, id);
            if (r.body?["is_public"]?.Type != JTokenType.Boolean) throw new ApiError(400, "is_public is required");
            m.is_public = (bool)r.body["is_public"];
            Answer(r, Message("Media object updated"));
        }

        void SetMediaPreview(User user, Request r, string id)
        {
            Media m = OwnedMedia(user, id);
            byte[] png = Base64(r, "preview_image");
            if (png.Length == 0) throw new ApiError(400, "preview_image is empty");
            m.previewBytes = png;
            Answer(r, Message("Preview saved"));
        }

        #endregion Media

        #region Journal

        Journal JournalOf(User user) => state.journals.FirstOrDefault(j => j.owner == user.uuid);

        void GetJournal(User user, Request r)
        {
            Journal j = JournalOf(user);
            Answer(r, new JObject { ["journal"] = new JObject { ["JSON"] = j?.JSON ?? "" } });
        }

        void PutJournal(User user, Request r)
        {
            Journal j = JournalOf(user);
            if (j == null) state.journals.Add(j = new Journal { owner = user.uuid });
            j.title = r.Str("title") ?? j.title;
            j.JSON = r.Str("JSON") ?? "";
            Answer(r, Message("Journal saved"));
        }

        /// <summary>The journal as a one-page PDF of its title and JSON text.</summary>
        void ExportJournal(User user, Request r)
        {
            Journal j = JournalOf(user) ?? throw new ApiError(404, "No journal");
            string title = string.IsNullOrWhiteSpace(j.title) ? "journal" : j.title.Trim();
            string file = new string(title.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()) + ".pdf";
            r.context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + file + "\"");
            Send(r.context, 200, "application/pdf", Pdf(title, j.JSON ?? ""));
        }

        static byte[] Pdf(string title, string text)
        {
            string Escape(string s) => new string(s.Where(c => c >= ' ' && c < 127).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var lines = new List<string> { title, "" };
            foreach (string line in text.Replace("\r", "").Split('\n'))
                for (int i = 0; i < Math.Max(1, line.Length); i += 90) lines.Add(line.Substring(i, Math.Min(90, line.Length - i)));
            var content = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
            foreach (string line in lines.Take(64)) content.Append("(" + Escape(line) + ") Tj T*\n");
            content.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        #endregion Journal

        #region Files

        /// <summary>A 1x1 transparent PNG, the placeholder for a missing thumbnail.</summary>
        static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        /// <summary>files/bundles/ID, files/media/ID/NAME, files/thumbnails/content|space|media/ID: no token needed.</summary>
        void ServeFile(Request r)
        {
            string[] p = r.path;
            if (r.method != "GET" || p.Length < 3) throw new ApiError(404, "No file");
            if (p[1] == "bundles" && p.Length == 3)
            {
                Send(r.context, 200, "application/octet-stream", File.ReadAllBytes(BundleFile(p[2])));
            }
            else if (p[1] == "media" && p.Length >= 3)
            {
                Media m = FindMedia(p[2]);
                Send(r.context, 200, m.mime_type ?? "application/octet-stream", m.bytes ?? new byte[0]);
            }
            else if (p[1] == "thumbnails" && p.Length == 4)
            {
                string file = p[2] == "content" ? FindContent(p[3]).thumbnail : p[2] == "space" ? FindSpace(p[3]).thumbnail : null;
                byte[] bytes = p[2] == "media" ? FindMedia(p[3]).previewBytes : file != null ? File.ReadAllBytes(SeedPath(file)) : null;
                Send(r.context, 200, "image/png", bytes ?? BlankPng);
            }
            else throw new ApiError(404, "No file " + string.Join("/", p));
        }

        #endregion Files
    }
}
