// A stand-in for the Twitter REST API (the old 2008-2009 XML API of twitter.com and the Atom
// search of search.twitter.com) and for TinyURL's api-create.php, for trying and testing the
// assembly without the real services. It keeps everything in memory and computes every answer
// from that state.
//
// It is reached as an HTTP proxy: with http_proxy=http://127.0.0.1:PORT, Mono's HttpWebRequest
// sends the unchanged URLs of the code (http://twitter.com/..., http://search.twitter.com/...,
// http://tinyurl.com/...) here, and the request line carries the absolute URL.
//
// Usage: mono Twitter.exe <port> <screen_name> <password> <email> [<screen_name> <password> <email> ...]

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TwitterStub
{
    public class User
    {
        public long Id;
        public string ScreenName, Password;
        public DateTime CreatedAt;
        // Profile fields by their API names: name, email, location, description, url, colours,
        // delivery_device, profile_image_url, profile_background_image_url.
        public Dictionary<string, string> P = new Dictionary<string, string>();
        // The uploaded images, by the field that holds their URL.
        public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();
        // Requests in the hour that started at HourStart, for rate_limit_status.
        public DateTime HourStart;
        public int Hits;
    }

    public class Status
    {
        public long Id, ReplyToStatusId;
        public User User, ReplyToUser;
        public string Text, Source;
        public DateTime CreatedAt;
    }

    public class Message
    {
        public long Id;
        public User Sender, Recipient;
        public string Text;
        public DateTime CreatedAt;
    }

    // A relation between a user (From) and a user or a status (To): follow, block, notify, fav.
    public class Edge
    {
        public string Kind;
        public long From, To;
    }

    public class Request
    {
        public string Method, Host, Path, RawQuery;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Args = new Dictionary<string, string>();
    }

    public class Response
    {
        public int Code;
        public string Type;
        public byte[] Body;

        public Response(int code, string type, string body)
        {
            Code = code;
            Type = type;
            Body = Encoding.UTF8.GetBytes(body);
        }
    }

    public class ApiError : Exception
    {
        public int Code;

        public ApiError(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public static class Program
    {
        const int HourlyLimit = 150;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly object Lock = new object();

        static readonly List<User> Users = new List<User>();
        static readonly List<Status> Statuses = new List<Status>();
        static readonly List<Message> Messages = new List<Message>();
        static readonly List<Edge> Edges = new List<Edge>();
        static readonly Dictionary<string, string> ShortUrls = new Dictionary<string, string>();
        static long nextUserId = 1, nextStatusId = 1, nextMessageId = 1, nextImageId = 1;

        // The profile of a new user, besides name and email.
        const string NewProfile = "location=&description=&url=&delivery_device=none&profile_background_image_url="
            + "&profile_image_url=http://static.twitter.com/images/default_profile_normal.png"
            + "&profile_background_color=9ae4e8&profile_text_color=000000&profile_link_color=0000ff"
            + "&profile_sidebar_fill_color=e0ff92&profile_sidebar_border_color=87bbbe";

        static readonly string[] Colors =
        {
            "profile_background_color", "profile_text_color", "profile_link_color",
            "profile_sidebar_fill_color", "profile_sidebar_border_color"
        };

        // Every path served, with its method: exactly those that the stored procedures call.
        static readonly string[] Routes =
        {
            "GET twitter.com/statuses/public_timeline.xml",
            "GET twitter.com/statuses/friends_timeline.xml",
            "GET twitter.com/statuses/user_timeline.xml", "GET twitter.com/statuses/user_timeline/{id}.xml",
            "GET twitter.com/statuses/replies.xml",
            "GET twitter.com/statuses/show/{id}.xml",
            "POST twitter.com/statuses/update.xml",
            "POST twitter.com/statuses/destroy/{id}.xml",
            "GET twitter.com/statuses/friends.xml", "GET twitter.com/statuses/friends/{id}.xml",
            "GET twitter.com/statuses/followers.xml", "GET twitter.com/statuses/followers/{id}.xml",
            "POST twitter.com/statuses/featured.xml",
            "GET twitter.com/users/show.xml", "GET twitter.com/users/show/{id}.xml",
            "GET twitter.com/friends/ids.xml", "GET twitter.com/friends/ids/{id}.xml",
            "GET twitter.com/followers/ids.xml", "GET twitter.com/followers/ids/{id}.xml",
            "POST twitter.com/friendships/create/{id}.xml", "POST twitter.com/friendships/destroy/{id}.xml",
            "GET twitter.com/friendships/exists.xml",
            "POST twitter.com/blocks/create/{id}.xml", "POST twitter.com/blocks/destroy/{id}.xml",
            "POST twitter.com/notifications/follow/{id}.xml", "POST twitter.com/notifications/leave/{id}.xml",
            "GET twitter.com/favorites.xml", "GET twitter.com/favorites/{id}.xml",
            "POST twitter.com/favorites/create/{id}.xml", "POST twitter.com/favorites/destroy/{id}.xml",
            "GET twitter.com/direct_messages.xml",
            "GET twitter.com/direct_messages/sent.xml",
            "POST twitter.com/direct_messages/new.xml",
            "POST twitter.com/direct_messages/destroy/{id}.xml",
            "GET twitter.com/account/verify_credentials.xml",
            "GET twitter.com/account/rate_limit_status.xml",
            "POST twitter.com/account/end_session",
            "POST twitter.com/account/archive.xml",
            "POST twitter.com/account/update_profile.xml",
            "POST twitter.com/account/update_profile_colors.xml",
            "POST twitter.com/account/update_location.xml",
            "POST twitter.com/account/update_delivery_device.xml",
            "POST twitter.com/account/update_profile_image.xml",
            "POST twitter.com/account/update_profile_background_image.xml",
            "GET twitter.com/help/test.xml", "GET twitter.com/help/downtime_schedule.xml",
            "GET search.twitter.com/search.atom",
            "GET tinyurl.com/api-create.php"
        };

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 4 || (args.Length - 1) % 3 != 0 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: mono Twitter.exe <port> <screen_name> <password> <email> [<screen_name> <password> <email> ...]");
                return 2;
            }
            for (int i = 1; i < args.Length; i += 3)
            {
                User u = new User { Id = nextUserId++, ScreenName = args[i], Password = args[i + 1], CreatedAt = DateTime.UtcNow };
                u.P["name"] = args[i];
                u.P["email"] = args[i + 2];
                ParseForm(NewProfile, u.P);
                Users.Add(u);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Twitter stand-in listening on http://127.0.0.1:" + port + "/ with " + Users.Count + " users (use it as http_proxy)");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        // ---- HTTP ----

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 30000;
                    Request r = ReadRequest(stream);
                    if (r == null)
                    {
                        return;
                    }
                    Response resp;
                    try
                    {
                        lock (Lock)
                        {
                            resp = Handle(r);
                        }
                    }
                    catch (ApiError e)
                    {
                        resp = Error(r, e.Code, e.Message);
                    }
                    catch (Exception e)
                    {
                        resp = Error(r, 500, e.GetType().Name + ": " + e.Message);
                    }
                    Console.Error.WriteLine(r.Method + " " + r.Host + r.Path + (r.RawQuery != "" ? "?" + r.RawQuery : "") + " -> " + resp.Code);
                    WriteResponse(stream, resp);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection error: " + e.Message);
            }
        }

        static Request ReadRequest(NetworkStream stream)
        {
            MemoryStream head = new MemoryStream();
            int last4 = 0;
            while (last4 != 0x0D0A0D0A)
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > 65536)
                {
                    return null;
                }
                head.WriteByte((byte)b);
                last4 = (last4 << 8) | b;
            }
            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length < 3)
            {
                return null;
            }
            Request r = new Request { Method = first[0].ToUpperInvariant() };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    r.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            // Absolute form (as a proxy) or origin form with a Host header.
            string target = first[1];
            string host = Header(r, "host");
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                target = target.Substring(7);
                int slash = target.IndexOf('/');
                host = slash < 0 ? target : target.Substring(0, slash);
                target = slash < 0 ? "/" : target.Substring(slash);
            }
            r.Host = host.Split(':')[0].ToLowerInvariant();
            int q = target.IndexOf('?');
            r.Path = q < 0 ? target : target.Substring(0, q);
            r.RawQuery = q < 0 ? "" : target.Substring(q + 1);

            if (Header(r, "expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(cont, 0, cont.Length);
            }
            int length = 0;
            int.TryParse(Header(r, "content-length"), out length);
            r.Body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(r.Body, read, length - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }

            ParseForm(r.RawQuery, r.Args);
            if (!Header(r, "content-type").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                ParseForm(Encoding.UTF8.GetString(r.Body), r.Args);
            }
            return r;
        }

        // Pairs split on '&' (empty ones skipped), '+' as space and %XX unescaped.
        static void ParseForm(string text, Dictionary<string, string> args)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair == "")
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                args[Unescape(key)] = Unescape(value);
            }
        }

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        static string Header(Request r, string name)
        {
            string value;
            return r.Headers.TryGetValue(name, out value) ? value : "";
        }

        static void WriteResponse(Stream stream, Response resp)
        {
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(resp.Code).Append(' ')
                .Append(Regex.Replace(((HttpStatusCode)resp.Code).ToString(), "(?<=[a-z])(?=[A-Z])", " ")).Append("\r\n");
            head.Append("Date: ").Append(DateTime.UtcNow.ToString("r", Inv)).Append("\r\n");
            head.Append("Content-Type: ").Append(resp.Type).Append("\r\n");
            head.Append("Content-Length: ").Append(resp.Body.Length).Append("\r\n");
            if (resp.Code == 401)
            {
                head.Append("WWW-Authenticate: Basic realm=\"Twitter API\"\r\n");
            }
            head.Append("Connection: close\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(resp.Body, 0, resp.Body.Length);
            stream.Flush();
        }

        static Response Error(Request r, int code, string message)
        {
            if (r.Host == "tinyurl.com")
            {
                return new Response(code, "text/plain; charset=utf-8", "Error: " + message);
            }
            StringBuilder sb = new StringBuilder("<hash>\n");
            El(sb, "request", r.Path + (r.RawQuery != "" ? "?" + r.RawQuery : ""));
            El(sb, "error", message);
            sb.Append("</hash>\n");
            return Xml(sb, code);
        }

        // ---- Dispatch ----

        static Response Handle(Request r)
        {
            string key, id;
            FindRoute(r, out key, out id);
            if (r.Host == "search.twitter.com")
            {
                return Search(r);
            }
            if (r.Host == "tinyurl.com")
            {
                return TinyUrl(r);
            }

            // Every twitter.com route here, including public_timeline and help/test, needs valid
            // Basic credentials before it is answered. Twitter served those two without
            // authentication.
            User me = Authenticate(r);
            DateTime hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            if (me.HourStart != hour)
            {
                me.HourStart = hour;
                me.Hits = 0;
            }
            // Hits keeps growing past HourlyLimit, and nothing in the stub refuses a request once
            // the limit is used up: remaining-hits only stops at 0 while calls still succeed.
            // Twitter refused requests beyond the hourly limit.
            if (key != "twitter.com/account/rate_limit_status.xml")
            {
                me.Hits++;
            }

            User u;
            Status s;
            switch (key)
            {
                case "twitter.com/statuses/public_timeline.xml":
                    return StatusList(Page(Newest(Statuses), r, 20, x => x.Id), me);
                case "twitter.com/statuses/friends_timeline.xml":
                    return StatusList(Page(Newest(Statuses.Where(x => x.User == me || Has("follow", me.Id, x.User.Id))), r, 20, x => x.Id), me);
                case "twitter.com/statuses/user_timeline.xml":
                case "twitter.com/statuses/user_timeline/{id}.xml":
                    u = id == null ? me : FindUser(id);
                    return StatusList(Page(Newest(Statuses.Where(x => x.User == u)), r, 20, x => x.Id), me);
                case "twitter.com/statuses/replies.xml":
                    return StatusList(Page(Newest(Statuses.Where(x => Mentions(x.Text, me))), r, 20, x => x.Id), me);
                case "twitter.com/account/archive.xml":
                    return StatusList(Page(Newest(Statuses.Where(x => x.User == me)), r, 3200, x => x.Id), me);
                case "twitter.com/favorites.xml":
                case "twitter.com/favorites/{id}.xml":
                    u = id == null ? me : FindUser(id);
                    return StatusList(Page(Out("fav", u.Id).Select(x => FindStatus(x.ToString(Inv))), r, 20, x => x.Id), me);
                case "twitter.com/statuses/show/{id}.xml":
                    return StatusDoc(FindStatus(id), me);
                case "twitter.com/statuses/update.xml":
                    return StatusDoc(Update(r, me), me);
                case "twitter.com/statuses/destroy/{id}.xml":
                    s = FindStatus(id);
                    ThrowIf(s.User != me, 403, "You may not delete another user's status.");
                    Statuses.Remove(s);
                    Edges.RemoveAll(e => e.Kind == "fav" && e.To == s.Id);
                    return StatusDoc(s, me);
                case "twitter.com/favorites/create/{id}.xml":
                    s = FindStatus(id);
                    ThrowIf(Has("fav", me.Id, s.Id), 403, "You have already favorited this status.");
                    Link("fav", me.Id, s.Id, true);
                    return StatusDoc(s, me);
                case "twitter.com/favorites/destroy/{id}.xml":
                    s = FindStatus(id);
                    ThrowIf(!Has("fav", me.Id, s.Id), 403, "You have not favorited this status.");
                    Link("fav", me.Id, s.Id, false);
                    return StatusDoc(s, me);

                case "twitter.com/users/show/{id}.xml":
                    return UserDoc(FindUser(id), me);
                case "twitter.com/users/show.xml":
                    if (r.Args.ContainsKey("email"))
                    {
                        u = Users.FirstOrDefault(x => string.Equals(x.P["email"], r.Args["email"], StringComparison.OrdinalIgnoreCase));
                        ThrowIf(u == null, 404, "Not found");
                        return UserDoc(u, me);
                    }
                    return UserDoc(FindUser(r.Args.ContainsKey("user_id") ? r.Args["user_id"] : Arg(r, "screen_name")), me);
                case "twitter.com/account/verify_credentials.xml":
                    return UserDoc(me, me);
                case "twitter.com/statuses/friends.xml":
                case "twitter.com/statuses/friends/{id}.xml":
                    u = id == null ? me : FindUser(id);
                    return UserList(Page(Out("follow", u.Id).Select(x => FindUser(x.ToString(Inv))), r, 100, null), me);
                case "twitter.com/statuses/followers.xml":
                case "twitter.com/statuses/followers/{id}.xml":
                    u = id == null ? me : FindUser(id);
                    return UserList(Page(In("follow", u.Id).Select(x => FindUser(x.ToString(Inv))), r, 100, null), me);
                case "twitter.com/statuses/featured.xml":
                    return UserList(Page(Users.OrderByDescending(x => In("follow", x.Id).Count).ThenBy(x => x.Id), r, 20, null), me);
                case "twitter.com/friends/ids.xml":
                case "twitter.com/friends/ids/{id}.xml":
                    return Ids(Out("follow", (id == null ? me : FindUser(id)).Id));
                case "twitter.com/followers/ids.xml":
                case "twitter.com/followers/ids/{id}.xml":
                    return Ids(In("follow", (id == null ? me : FindUser(id)).Id));

                case "twitter.com/friendships/create/{id}.xml":
                    u = FindUser(id);
                    ThrowIf(u == me || Has("follow", me.Id, u.Id), 403, "Could not follow user: " + u.ScreenName + " is already on your list.");
                    ThrowIf(Has("block", u.Id, me.Id), 403, "Could not follow user: you have been blocked from following this account.");
                    Link("follow", me.Id, u.Id, true);
                    return UserDoc(u, me);
                case "twitter.com/friendships/destroy/{id}.xml":
                    u = FindUser(id);
                    ThrowIf(!Has("follow", me.Id, u.Id), 403, "You are not friends with the specified user.");
                    Link("follow", me.Id, u.Id, false);
                    Link("notify", me.Id, u.Id, false);
                    return UserDoc(u, me);
                case "twitter.com/friendships/exists.xml":
                    bool friends = Has("follow", FindUser(Arg(r, "user_a")).Id, FindUser(Arg(r, "user_b")).Id);
                    return Xml(new StringBuilder("<friends>" + (friends ? "true" : "false") + "</friends>\n"), 200);
                case "twitter.com/blocks/create/{id}.xml":
                    u = FindUser(id);
                    ThrowIf(u == me, 403, "You may not block yourself.");
                    Link("block", me.Id, u.Id, true);
                    Edges.RemoveAll(e => (e.Kind == "follow" || e.Kind == "notify")
                        && ((e.From == me.Id && e.To == u.Id) || (e.From == u.Id && e.To == me.Id)));
                    return UserDoc(u, me);
                case "twitter.com/blocks/destroy/{id}.xml":
                    u = FindUser(id);
                    Link("block", me.Id, u.Id, false);
                    return UserDoc(u, me);
                case "twitter.com/notifications/follow/{id}.xml":
                case "twitter.com/notifications/leave/{id}.xml":
                    u = FindUser(id);
                    ThrowIf(u == me, 403, "You may not follow notifications of yourself.");
                    Link("notify", me.Id, u.Id, key.Contains("/follow/"));
                    return UserDoc(u, me);

                case "twitter.com/direct_messages.xml":
                    return MessageList(Page(Messages.Where(m => m.Recipient == me).OrderByDescending(m => m.Id), r, 20, m => m.Id), me);
                case "twitter.com/direct_messages/sent.xml":
                    return MessageList(Page(Messages.Where(m => m.Sender == me).OrderByDescending(m => m.Id), r, 20, m => m.Id), me);
                case "twitter.com/direct_messages/new.xml":
                    return MessageDoc(NewMessage(r, me), me);
                case "twitter.com/direct_messages/destroy/{id}.xml":
                    long mid;
                    Message msg = long.TryParse(id, out mid) ? Messages.FirstOrDefault(m => m.Id == mid) : null;
                    ThrowIf(msg == null, 404, "No direct message found with that ID.");
                    ThrowIf(msg.Sender != me && msg.Recipient != me, 403, "You may not destroy another user's direct message.");
                    Messages.Remove(msg);
                    return MessageDoc(msg, me);

                case "twitter.com/account/update_profile.xml":
                case "twitter.com/account/update_location.xml":
                    return UpdateProfile(r, me);
                case "twitter.com/account/update_profile_colors.xml":
                    string[] colors = Colors.Where(k => r.Args.ContainsKey(k)).ToArray();
                    string bad = colors.FirstOrDefault(k => !Regex.IsMatch(r.Args[k], "^#?([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$"));
                    ThrowIf(colors.Length == 0, 403, "No colour was given.");
                    ThrowIf(bad != null, 403, bad + " must be a hex colour of 3 or 6 digits.");
                    foreach (string c in colors)
                    {
                        me.P[c] = r.Args[c].TrimStart('#').ToLowerInvariant();
                    }
                    return UserDoc(me, me);
                case "twitter.com/account/update_delivery_device.xml":
                    string device = Arg(r, "device").ToLowerInvariant();
                    ThrowIf(device != "sms" && device != "im" && device != "none", 403, "device must be one of: sms, im, none.");
                    me.P["delivery_device"] = device;
                    return UserDoc(me, me);
                case "twitter.com/account/update_profile_image.xml":
                case "twitter.com/account/update_profile_background_image.xml":
                    return UpdateImage(r, me, key.Contains("background"));
                case "twitter.com/account/rate_limit_status.xml":
                    return RateLimit(me);
                case "twitter.com/account/end_session":
                    return new Response(200, "text/plain; charset=utf-8",
                        "Logged out " + me.ScreenName + " after " + me.Hits + " requests this hour.");
                case "twitter.com/help/test.xml":
                    return Xml(new StringBuilder("<ok>true</ok>\n"), 200);
                case "twitter.com/help/downtime_schedule.xml":
                    StringBuilder sb = new StringBuilder("<hash>\n");
                    El(sb, "scheduled", false);
                    El(sb, "message", "No downtime is scheduled.");
                    El(sb, "current-time", Date(DateTime.UtcNow));
                    sb.Append("</hash>\n");
                    return Xml(sb, 200);
            }
            throw new ApiError(404, "Not found");
        }

        // The route key is host + path, with a last path segment that is not itself a route
        // turned into {id}; a path not served is 404, one asked with another method 405.
        static void FindRoute(Request r, out string key, out string id)
        {
            string full = r.Host + r.Path;
            key = full;
            id = null;
            string route = RouteOf(key);
            int slash = full.LastIndexOf('/');
            if (route == null && slash > 0)
            {
                string last = full.Substring(slash + 1);
                string ext = last.EndsWith(".xml") ? ".xml" : "";
                id = Unescape(last.Substring(0, last.Length - ext.Length));
                key = full.Substring(0, slash + 1) + "{id}" + ext;
                route = RouteOf(key);
            }
            ThrowIf(route == null || id == "", 404, "Not found");
            ThrowIf(!route.StartsWith(r.Method + " "), 405, "This method requires a " + route.Substring(0, route.IndexOf(' ')) + ".");
        }

        static string RouteOf(string key) => Routes.FirstOrDefault(x => x.Substring(x.IndexOf(' ') + 1) == key);

        static User Authenticate(Request r)
        {
            string auth = Header(r, "authorization");
            string pair = "";
            try
            {
                bool basic = auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);
                pair = basic ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())) : "";
            }
            catch (FormatException)
            {
            }
            int colon = pair.IndexOf(':');
            string name = colon < 0 ? "" : pair.Substring(0, colon);
            User u = Users.FirstOrDefault(x => colon > 0 && pair.Substring(colon + 1) == x.Password
                && (string.Equals(x.ScreenName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.P["email"], name, StringComparison.OrdinalIgnoreCase)));
            ThrowIf(u == null, 401, "Could not authenticate you.");
            return u;
        }

        // ---- State ----

        static void ThrowIf(bool refused, int code, string message)
        {
            if (refused)
            {
                throw new ApiError(code, message);
            }
        }

        static string Arg(Request r, string name)
        {
            string value;
            return r.Args.TryGetValue(name, out value) ? value : "";
        }

        static long ArgLong(Request r, string name, long otherwise)
        {
            string value = Arg(r, name);
            long n;
            if (value == "")
            {
                return otherwise;
            }
            ThrowIf(!long.TryParse(value, NumberStyles.Integer, Inv, out n), 400, name + " must be a number.");
            return n;
        }

        // since_id (when the items have ids), count (or rpp for search) and page over a list already in its order.
        static List<T> Page<T>(IEnumerable<T> items, Request r, int defaultCount, Func<T, long> id)
        {
            long since = ArgLong(r, "since_id", 0);
            long count = Math.Max(1, Math.Min(3200, ArgLong(r, "count", ArgLong(r, "rpp", defaultCount))));
            long page = Math.Max(1, ArgLong(r, "page", 1));
            return items.Where(x => id == null || since == 0 || id(x) > since).Skip((int)((page - 1) * count)).Take((int)count).ToList();
        }

        static IEnumerable<Status> Newest(IEnumerable<Status> statuses) => statuses.OrderByDescending(x => x.Id);

        static User FindUser(string key)
        {
            long id;
            User u = null;
            if (long.TryParse(key, NumberStyles.None, Inv, out id))
            {
                u = Users.FirstOrDefault(x => x.Id == id);
            }
            u = u ?? Users.FirstOrDefault(x => string.Equals(x.ScreenName, key, StringComparison.OrdinalIgnoreCase));
            ThrowIf(u == null, 404, "Not found");
            return u;
        }

        static Status FindStatus(string key)
        {
            long id;
            Status s = long.TryParse(key, NumberStyles.None, Inv, out id) ? Statuses.FirstOrDefault(x => x.Id == id) : null;
            ThrowIf(s == null, 404, "No status found with that ID.");
            return s;
        }

        static bool Has(string kind, long from, long to) => Edges.Any(e => e.Kind == kind && e.From == from && e.To == to);

        static void Link(string kind, long from, long to, bool on)
        {
            Edges.RemoveAll(e => e.Kind == kind && e.From == from && e.To == to);
            if (on)
            {
                Edges.Add(new Edge { Kind = kind, From = from, To = to });
            }
        }

        // Most recent first.
        static List<long> Out(string kind, long from)
            => Edges.Where(e => e.Kind == kind && e.From == from).Select(e => e.To).Reverse().ToList();

        static List<long> In(string kind, long to)
            => Edges.Where(e => e.Kind == kind && e.To == to).Select(e => e.From).Reverse().ToList();

        static bool Mentions(string text, User u)
            => Regex.IsMatch(text, "(?<![A-Za-z0-9_])@" + Regex.Escape(u.ScreenName) + "(?![A-Za-z0-9_])", RegexOptions.IgnoreCase);

        static Status Update(Request r, User me)
        {
            string text = Arg(r, "status");
            ThrowIf(text.Trim() == "", 403, "Status text is empty.");
            ThrowIf(text.Length > 140, 403, "Status is over 140 characters.");
            Status s = new Status { Id = nextStatusId++, User = me, Text = text, CreatedAt = DateTime.UtcNow };
            s.Source = Arg(r, "source") != "" ? Arg(r, "source") : "web";
            Match m = Regex.Match(text, "^@([A-Za-z0-9_]+)");
            User to = m.Success ? Users.FirstOrDefault(x => string.Equals(x.ScreenName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) : null;
            if (to != null)
            {
                long wanted = ArgLong(r, "in_reply_to_status_id", 0);
                Status target = Newest(Statuses.Where(x => x.User == to && (wanted == 0 || x.Id == wanted))).FirstOrDefault();
                s.ReplyToUser = to;
                s.ReplyToStatusId = target == null ? 0 : target.Id;
            }
            Statuses.Add(s);
            return s;
        }

        static Message NewMessage(Request r, User me)
        {
            User to = FindUser(Arg(r, "user"));
            string text = Arg(r, "text");
            ThrowIf(text.Trim() == "", 403, "Message text is empty.");
            ThrowIf(text.Length > 140, 403, "Message is over 140 characters.");
            ThrowIf(Has("block", to.Id, me.Id), 403, "You cannot send messages to users who have blocked you.");
            Message m = new Message { Id = nextMessageId++, Sender = me, Recipient = to, Text = text, CreatedAt = DateTime.UtcNow };
            Messages.Add(m);
            return m;
        }

        static Response UpdateProfile(Request r, User me)
        {
            Dictionary<string, int> limits = new Dictionary<string, int>
            {
                { "name", 40 }, { "email", 40 }, { "url", 100 }, { "location", 30 }, { "description", 160 }
            };
            string[] given = limits.Keys.Where(k => r.Args.ContainsKey(k)).ToArray();
            ThrowIf(given.Length == 0, 403, "No profile field was given.");
            foreach (string k in given)
            {
                ThrowIf(r.Args[k].Length > limits[k], 403, k + " must be at most " + limits[k] + " characters.");
            }
            if (r.Args.ContainsKey("email"))
            {
                string email = r.Args["email"];
                ThrowIf(!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"), 403, "email is not a valid email address.");
                ThrowIf(Users.Any(x => x != me && string.Equals(x.P["email"], email, StringComparison.OrdinalIgnoreCase)), 403, "email is already taken.");
            }
            foreach (string k in given)
            {
                me.P[k] = r.Args[k];
            }
            return UserDoc(me, me);
        }

        static Response UpdateImage(Request r, User me, bool background)
        {
            string fileName;
            byte[] image = MultipartImage(r, out fileName);
            ThrowIf(image == null, 403, "No multipart part named image was sent.");
            bool png = image.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            bool gif = image.Length >= 6 && Regex.IsMatch(Encoding.ASCII.GetString(image, 0, 6), "^GIF8[79]a$");
            bool jpeg = image.Take(3).SequenceEqual(new byte[] { 0xFF, 0xD8, 0xFF });
            ThrowIf(!png && !gif && !jpeg, 403, "The image must be a PNG, GIF or JPEG.");
            ThrowIf(image.Length > (background ? 800 : 700) * 1024, 403, "The image is too large.");
            fileName = fileName.Replace('\\', '/');
            fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
            if (fileName == "")
            {
                fileName = "image." + (png ? "png" : gif ? "gif" : "jpg");
            }
            string field = background ? "profile_background_image_url" : "profile_image_url";
            me.Images[field] = image;
            me.P[field] = "http://twitter.com/" + (background ? "profile_background_images/" : "profile_images/")
                + me.ScreenName + "/" + nextImageId++ + "/" + Uri.EscapeDataString(fileName);
            return UserDoc(me, me);
        }

        // The bytes and file name of the multipart/form-data part named "image", or null.
        static byte[] MultipartImage(Request r, out string fileName)
        {
            fileName = "";
            Match bm = Regex.Match(Header(r, "content-type"), "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            // With a CRLF in front, every delimiter is CRLF "--" boundary, and a part's data ends before the next one.
            byte[] body = new byte[] { 13, 10 }.Concat(r.Body).ToArray();
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + bm.Groups[1].Value.Trim());
            int pos = bm.Success ? IndexOf(body, delimiter, 0) : -1;
            while (pos >= 0)
            {
                int headStart = pos + delimiter.Length;
                int dataStart = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headStart) + 4;
                int next = IndexOf(body, delimiter, headStart);
                if (dataStart < 4 || next < dataStart)
                {
                    return null;
                }
                string head = Encoding.UTF8.GetString(body, headStart, dataStart - headStart);
                if (Regex.IsMatch(head, "\\bname=\"image\"", RegexOptions.IgnoreCase))
                {
                    fileName = Regex.Match(head, "filename=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                    return body.Skip(dataStart).Take(next - dataStart).ToArray();
                }
                pos = next;
            }
            return null;
        }

        static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = from; i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        static Response RateLimit(User me)
        {
            DateTime reset = me.HourStart.AddHours(1);
            long resetSeconds = (long)(reset - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            StringBuilder sb = new StringBuilder("<hash>\n");
            sb.Append("<remaining-hits type=\"integer\">").Append(Math.Max(0, HourlyLimit - me.Hits)).Append("</remaining-hits>\n");
            sb.Append("<hourly-limit type=\"integer\">").Append(HourlyLimit).Append("</hourly-limit>\n");
            sb.Append("<reset-time-in-seconds type=\"integer\">").Append(resetSeconds).Append("</reset-time-in-seconds>\n");
            sb.Append("<reset-time type=\"datetime\">").Append(reset.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'", Inv)).Append("</reset-time>\n");
            sb.Append("</hash>\n");
            return Xml(sb, 200);
        }

        static Response Search(Request r)
        {
            string q = Arg(r, "q").Trim();
            ThrowIf(q == "", 403, "A search query (q) is required.");
            List<Status> found = Page(Newest(Statuses.Where(x => x.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)), r, 15, x => x.Id);
            StringBuilder sb = new StringBuilder("<feed xmlns=\"http://www.w3.org/2005/Atom\">\n");
            El(sb, "id", "tag:search.twitter.com,2005:search/" + q);
            El(sb, "title", q + " - Twitter Search");
            El(sb, "updated", Iso(found.Count > 0 ? found[0].CreatedAt : DateTime.UtcNow));
            foreach (Status s in found)
            {
                sb.Append("<entry>\n");
                El(sb, "id", "tag:search.twitter.com,2005:" + s.Id);
                El(sb, "published", Iso(s.CreatedAt));
                sb.Append("<link type=\"text/html\" rel=\"alternate\" href=\"http://twitter.com/" + Esc(s.User.ScreenName) + "/statuses/" + s.Id + "\"/>\n");
                El(sb, "title", s.Text);
                El(sb, "content", s.Text);
                El(sb, "updated", Iso(s.CreatedAt));
                sb.Append("<author>\n");
                El(sb, "name", s.User.ScreenName + " (" + s.User.P["name"] + ")");
                El(sb, "uri", "http://twitter.com/" + s.User.ScreenName);
                sb.Append("</author>\n</entry>\n");
            }
            sb.Append("</feed>\n");
            return new Response(200, "application/atom+xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + sb);
        }

        // The long URL is the query's url parameter.
        static Response TinyUrl(Request r)
        {
            string longUrl;
            r.Args.TryGetValue("url", out longUrl);
            ThrowIf(string.IsNullOrEmpty(longUrl), 400, "url is required");
            if (!ShortUrls.ContainsKey(longUrl))
            {
                ShortUrls[longUrl] = (0x1000 + ShortUrls.Count).ToString("x", Inv);
            }
            return new Response(200, "text/plain; charset=utf-8", "http://tinyurl.com/" + ShortUrls[longUrl]);
        }

        // ---- XML ----

        static string Esc(string s) => SecurityElement.Escape(s ?? "");

        static string Date(DateTime d) => d.ToString("ddd MMM dd HH:mm:ss '+0000' yyyy", Inv);

        static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);

        static void El(StringBuilder sb, string name, object value)
        {
            string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, Inv);
            sb.Append('<').Append(name).Append('>').Append(Esc(text)).Append("</").Append(name).Append(">\n");
        }

        static Response Xml(StringBuilder sb, int code)
            => new Response(code, "application/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + sb);

        static StringBuilder WriteStatus(StringBuilder sb, Status s, User me, bool withUser)
        {
            sb.Append("<status>\n");
            El(sb, "created_at", Date(s.CreatedAt));
            El(sb, "id", s.Id);
            El(sb, "text", s.Text);
            El(sb, "source", s.Source);
            El(sb, "truncated", false);
            El(sb, "in_reply_to_status_id", s.ReplyToStatusId == 0 ? "" : s.ReplyToStatusId.ToString(Inv));
            El(sb, "in_reply_to_user_id", s.ReplyToUser == null ? "" : s.ReplyToUser.Id.ToString(Inv));
            El(sb, "favorited", Has("fav", me.Id, s.Id));
            El(sb, "in_reply_to_screen_name", s.ReplyToUser == null ? "" : s.ReplyToUser.ScreenName);
            if (withUser)
            {
                WriteUser(sb, "user", s.User, me, false);
            }
            return sb.Append("</status>\n");
        }

        static StringBuilder WriteUser(StringBuilder sb, string tag, User u, User me, bool withStatus)
        {
            sb.Append('<').Append(tag).Append(">\n");
            El(sb, "id", u.Id);
            El(sb, "name", u.P["name"]);
            El(sb, "screen_name", u.ScreenName);
            El(sb, "location", u.P["location"]);
            El(sb, "description", u.P["description"]);
            El(sb, "profile_image_url", u.P["profile_image_url"]);
            El(sb, "url", u.P["url"]);
            // The stub always sends false, since no user here can protect their updates. Twitter
            // reports each user's actual protected setting.
            El(sb, "protected", false);
            El(sb, "followers_count", In("follow", u.Id).Count);
            foreach (string c in Colors)
            {
                El(sb, c, u.P[c]);
            }
            El(sb, "friends_count", Out("follow", u.Id).Count);
            El(sb, "created_at", Date(u.CreatedAt));
            El(sb, "favourites_count", Out("fav", u.Id).Count);
            El(sb, "statuses_count", Statuses.Count(x => x.User == u));
            El(sb, "profile_background_image_url", u.P["profile_background_image_url"]);
            El(sb, "notifications", Has("notify", me.Id, u.Id));
            El(sb, "following", Has("follow", me.Id, u.Id));
            El(sb, "delivery_device", u.P["delivery_device"]);
            Status latest = withStatus ? Newest(Statuses.Where(x => x.User == u)).FirstOrDefault() : null;
            if (latest != null)
            {
                WriteStatus(sb, latest, me, false);
            }
            return sb.Append("</").Append(tag).Append(">\n");
        }

        static StringBuilder WriteMessage(StringBuilder sb, Message m, User me)
        {
            sb.Append("<direct_message>\n");
            El(sb, "id", m.Id);
            El(sb, "sender_id", m.Sender.Id);
            El(sb, "text", m.Text);
            El(sb, "recipient_id", m.Recipient.Id);
            El(sb, "created_at", Date(m.CreatedAt));
            El(sb, "sender_screen_name", m.Sender.ScreenName);
            El(sb, "recipient_screen_name", m.Recipient.ScreenName);
            WriteUser(sb, "sender", m.Sender, me, false);
            WriteUser(sb, "recipient", m.Recipient, me, false);
            return sb.Append("</direct_message>\n");
        }

        static Response StatusDoc(Status s, User me) => Xml(WriteStatus(new StringBuilder(), s, me, true), 200);

        static Response UserDoc(User u, User me) => Xml(WriteUser(new StringBuilder(), "user", u, me, true), 200);

        static Response MessageDoc(Message m, User me) => Xml(WriteMessage(new StringBuilder(), m, me), 200);

        static Response StatusList(IEnumerable<Status> statuses, User me)
            => XmlArray("statuses", statuses, (sb, s) => WriteStatus(sb, s, me, true));

        static Response UserList(IEnumerable<User> users, User me)
            => XmlArray("users", users, (sb, u) => WriteUser(sb, "user", u, me, true));

        static Response MessageList(IEnumerable<Message> messages, User me)
            => XmlArray("direct-messages", messages, (sb, m) => WriteMessage(sb, m, me));

        static Response XmlArray<T>(string tag, IEnumerable<T> items, Action<StringBuilder, T> write)
        {
            StringBuilder sb = new StringBuilder("<" + tag + " type=\"array\">\n");
            foreach (T item in items)
            {
                write(sb, item);
            }
            return Xml(sb.Append("</" + tag + ">\n"), 200);
        }

        static Response Ids(IEnumerable<long> ids)
        {
            StringBuilder sb = new StringBuilder("<ids>\n");
            foreach (long id in ids)
            {
                El(sb, "id", id);
            }
            return Xml(sb.Append("</ids>\n"), 200);
        }
    }
}
