// Stand-in for the photo service that MelmeNo's URI templates name. It serves those endpoints on
// 127.0.0.1 and answers them from the users, media, access tokens and client ids of a JSON data
// file, in the shapes of GalleTro.ApiModels; likes change its state while it runs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using GalleTro.ApiModels;

namespace PhotoService
{
    public class User
    {
        public string id, username, full_name, profile_picture;
        public List<string> follows = new List<string>();
    }

    public class Media
    {
        public string id, owner, caption, created_time, link;
        public List<string> tags = new List<string>();
        public List<string> likes = new List<string>();
        public Images images;
    }

    /// <summary>
    /// The data file: tokens maps each access token to its user's id; page_size is how many
    /// entries a page holds.
    /// </summary>
    public class Data
    {
        public List<User> users = new List<User>();
        public List<Media> media = new List<Media>();
        public Dictionary<string, string> tokens = new Dictionary<string, string>();
        public List<string> client_ids = new List<string>();
        public int page_size = 20;
    }

    public class Service
    {
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };
        readonly Data data;
        readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The address the service answers on, such as http://127.0.0.1:5000.
        /// </summary>
        public readonly string Root;

        /// <summary>
        /// Starts serving dataFile on 127.0.0.1; port 0 takes a free port.
        /// </summary>
        public static Service Start(int port, string dataFile)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new Service(port, JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), json));
        }

        Service(int port, Data data)
        {
            this.data = data;
            Root = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Root + "/");
            listener.Start();
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                int status = 200;
                object answer;
                lock (data)
                    try
                    {
                        answer = Answer(context.Request);
                    }
                    catch (ServiceError e)
                    {
                        status = e.Code;
                        answer = new { meta = new { error_type = e.Type, code = e.Code, error_message = e.Message } };
                    }
                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, json));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        class ServiceError : Exception
        {
            public readonly int Code;
            public readonly string Type;

            public ServiceError(int code, string type, string message) : base(message)
            {
                Code = code;
                Type = type;
            }
        }

        object Answer(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            NameValueCollection query = request.QueryString;
            string method = request.HttpMethod;
            if (method == "GET" && Is(path, "v1", "tags", null, "media", "recent"))
            {
                UserOf(query["access_token"]);
                return Page(request, data.media.Where(m => m.tags.Contains(path[2])));
            }
            if (method == "GET" && Is(path, "v1", "users", "self", "feed"))
            {
                User self = UserOf(query["access_token"]);
                return Page(request, data.media.Where(m => m.owner == self.id || self.follows.Contains(m.owner)));
            }
            if (method == "GET" && Is(path, "v1", "users", "self", "media", "liked"))
            {
                User self = UserOf(query["access_token"]);
                return Page(request, data.media.Where(m => m.likes.Contains(self.id)));
            }
            if (method == "GET" && Is(path, "v1", "users", "search"))
            {
                UserOf(query["access_token"]);
                string q = query["q"] ?? "";
                List<UserData> found = data.users
                    .Where(u => u.username.Contains(q, StringComparison.OrdinalIgnoreCase) || (u.full_name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Select(ToUserData).ToList();
                return new Users { meta = new Meta { code = 200 }, data = found, pagination = new Pagination() };
            }
            if (method == "GET" && Is(path, "v1", "users", null, "media", "recent"))
            {
                if (query["client_id"] == null || !data.client_ids.Contains(query["client_id"]))
                    UserOf(query["access_token"]);
                User owner = data.users.FirstOrDefault(u => u.id == path[2]);
                if (owner == null)
                    throw new ServiceError(400, "APINotFoundError", "this user does not exist");
                return Page(request, data.media.Where(m => m.owner == owner.id));
            }
            if ((method == "POST" || method == "DELETE") && Is(path, "v1", "media", null, "likes"))
            {
                NameValueCollection form = query;
                if (method == "POST")
                    using (var reader = new StreamReader(request.InputStream))
                        form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                User self = UserOf(form["access_token"]);
                Media media = data.media.FirstOrDefault(m => m.id == path[2]);
                if (media == null)
                    throw new ServiceError(400, "APINotFoundError", "invalid media id");
                // Likes change only the in-memory data and the data file is never written, so
                // every start begins from the file's likes, whereas the real service keeps them.
                media.likes.Remove(self.id);
                if (method == "POST")
                    media.likes.Add(self.id);
                return new { meta = new Meta { code = 200 }, data = (object)null };
            }
            throw new ServiceError(404, "APINotFoundError", "this endpoint does not exist");
        }

        static bool Is(string[] path, params string[] pattern)
        {
            if (path.Length != pattern.Length)
                return false;
            for (int i = 0; i < path.Length; i++)
                if (pattern[i] != null && pattern[i] != path[i])
                    return false;
            return true;
        }

        User UserOf(string token)
        {
            string id;
            if (token == null || !data.tokens.TryGetValue(token, out id))
                throw new ServiceError(400, "OAuthParameterException", "The access_token provided is invalid.");
            return data.users.First(u => u.id == id);
        }

        UserData ToUserData(User user)
        {
            return new UserData { id = user.id, username = user.username, full_name = user.full_name, profile_picture = user.profile_picture };
        }

        UserData ToUserData(string id)
        {
            return ToUserData(data.users.First(u => u.id == id));
        }

        /// <summary>
        /// One page of media from the offset that the query names; next_url asks this service for
        /// the page after it.
        /// </summary>
        Feed Page(HttpListenerRequest request, IEnumerable<Media> media)
        {
            int offset;
            int.TryParse(request.QueryString["offset"], out offset);
            List<Media> all = media.ToList();
            var feed = new Feed { meta = new Meta { code = 200 }, pagination = new Pagination() };
            feed.data = all.Skip(offset).Take(data.page_size).Select(m => new FeedItem
            {
                id = m.id,
                link = m.link,
                images = m.images,
                caption = m.caption == null ? null : new CaptionData { id = m.id + "_caption", text = m.caption, created_time = m.created_time, from = ToUserData(m.owner) },
                likes = new LikesData { count = m.likes.Count, data = m.likes.Select(ToUserData).ToList() }
            }).ToList();
            if (offset + data.page_size < all.Count)
            {
                NameValueCollection next = HttpUtility.ParseQueryString(request.Url.Query);
                next.Remove("GUID");
                next["offset"] = (offset + data.page_size).ToString();
                feed.pagination.next_url = Root + request.Url.AbsolutePath + "?" + next;
            }
            return feed;
        }
    }
}
