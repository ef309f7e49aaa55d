// Stand-in, not the real service: a plain HTTP server on 127.0.0.1 that plays the old video site
// for the older Windows Forms program, from a local library made by stubs/make-library.sh, and the
// account service for the main program (AccountService.cs, under /supertubedownloaderx/api/).
//   GET /watch?v=ID                         the watch page: its <title> line and its swfArgs line
//   GET /get_video?video_id=ID&t=TOKEN[&fmt=N]  format N's media bytes (5 without fmt), only with a token this server issued
// Usage: StandInServer.exe PORT LIBRARY
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace StandInServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string> { { "flv", "video/x-flv" }, { "mp4", "video/mp4" }, { "m4a", "audio/mp4" } };
        private readonly string library;
        public int Port { get; }
        public AccountService Accounts { get; } = new AccountService();

        public Server(int port, string library)
        {
            Port = port;
            this.library = library;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public static void Main(string[] args)
        {
            using (new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"stand-in server on http://127.0.0.1:{args[0]}/, library {args[1]}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(OnContext, null); }
            catch (Exception) { return; }
            try { Handle(context.Request, context.Response); }
            catch (Exception ex) { Console.Error.WriteLine(ex); context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (path.StartsWith(AccountService.BasePath)) { Accounts.Handle(request, response); return; }
            string id = request.QueryString[path == "/watch" ? "v" : "video_id"] ?? "";
            Dictionary<string, object> info = Video(id);
            if (info == null || (path != "/watch" && path != "/get_video")) { response.StatusCode = 404; return; }
            if (path == "/watch")
            {
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = id;
                // Each format with its bit rate, in the library entry's order.
                var fmtMap = new List<string>();
                foreach (Dictionary<string, object> item in (System.Collections.ArrayList)info["formats"])
                    fmtMap.Add(item["format_id"] + "/" + new FileInfo(Path.Combine(library, id, (string)item["file"])).Length * 8 / (int)info["duration"] + "/7/0/0");
                Send(response, "text/html", Encoding.UTF8.GetBytes(
                    "<html>\n<head>\n<title>YouTube - " + info["title"] + "</title>\n</head>\n<body>\n<script type=\"text/javascript\">\n" +
                    "var swfArgs = {\"video_id\": \"" + id + "\", \"t\": \"" + token + "\", \"fmt_map\": \"" + string.Join(",", fmtMap) + "\", \"BASE_YT_URL\": \"http://127.0.0.1:" + Port + "/\"};\n" +
                    "</script>\n</body>\n</html>\n"));
                return;
            }
            string issued;
            bool valid;
            lock (tokens) valid = tokens.TryGetValue(request.QueryString["t"] ?? "", out issued) && issued == id;
            if (!valid || true.Equals(info["forbidden"])) { response.StatusCode = 403; return; }
            string format = request.QueryString["fmt"] ?? "5";
            foreach (Dictionary<string, object> item in (System.Collections.ArrayList)info["formats"])
                if ((string)item["format_id"] == format)
                {
                    Send(response, ContentTypes[(string)item["ext"]], File.ReadAllBytes(Path.Combine(library, id, (string)item["file"])));
                    return;
                }
            response.StatusCode = 404;
        }

        private Dictionary<string, object> Video(string id)
        {
            string file = Path.Combine(library, Path.GetFileName(id), "info.json");
            return id.Length == 0 || !File.Exists(file) ? null
                : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        }

        private static void Send(HttpListenerResponse response, string type, byte[] body)
        {
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() => listener.Close();
    }
}
