// Stand-in, not the real service: the sign-in and billing service that the main program's
// AccountClient calls, under /supertubedownloaderx/api/account/. Accounts live in memory, the
// verification codes are printed to the console instead of mailed, and every account is unpaid
// (no premium date, no payments); the quota counts the account's queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace StandInServer
{
    public sealed class AccountService
    {
        public const string BasePath = "/supertubedownloaderx/api/";
        private const int FreeLimit = 5;

        private sealed class Account
        {
            public long Id;
            public string Email, Password, Nickname, Code;
            public bool Verified;
            public readonly List<Dictionary<string, object>> Queue = new List<Dictionary<string, object>>();
            public readonly List<Dictionary<string, object>> History = new List<Dictionary<string, object>>();
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly List<Account> accounts = new List<Account>();
        private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        private readonly Dictionary<string, List<Dictionary<string, object>>> guestQueues = new Dictionary<string, List<Dictionary<string, object>>>();
        private long nextId = 1;

        /// <summary>Where verification codes are printed.</summary>
        public TextWriter Log { get; set; } = Console.Out;

        public void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            lock (accounts)
            {
                var body = request.HasEntityBody
                    ? json.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                int status;
                object answer = Route(request.Url.AbsolutePath.Substring(BasePath.Length), request, body, out status);
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                response.StatusCode = status;
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private object Route(string route, HttpListenerRequest request, Dictionary<string, object> body, out int status)
        {
            status = 200;
            string email = Text(body, "email"), password = Text(body, "password");
            Account account = accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
            bool credentials = account != null && account.Password == password;
            switch (route)
            {
                case "account/register":
                    if (email.Length == 0 || password.Length < 6 || Text(body, "nickname").Length == 0) return Error(400, "Correo, contraseña de 6 caracteres o más y apodo son obligatorios.", out status);
                    if (account != null) return Error(409, "Ya existe una cuenta con ese correo.", out status);
                    account = new Account { Id = nextId++, Email = email, Password = password, Nickname = Text(body, "nickname") };
                    accounts.Add(account);
                    return SendCode(account);
                case "account/resend-verification":
                    if (!credentials) return Error(401, "Correo o contraseña incorrectos.", out status);
                    return account.Verified ? (object)new { verificationRequired = false } : SendCode(account);
                case "account/verify-email":
                    account = accounts.FirstOrDefault(a => a.Code != null && a.Code == Text(body, "token"));
                    if (account == null) return Error(400, "El código de verificación no es válido.", out status);
                    account.Verified = true;
                    account.Code = null;
                    return new { };
                case "account/login":
                    if (!credentials) return Error(401, "Correo o contraseña incorrectos.", out status);
                    if (!account.Verified) return Error(403, "Verifica tu correo antes de iniciar sesión.", out status, "EMAIL_UNVERIFIED");
                    string token = Guid.NewGuid().ToString("N");
                    sessions[token] = account;
                    return new { token, account = Profile(account) };
            }
            if (route.StartsWith("account/free-queue"))
            {
                string guest = request.Headers["X-SuperTube-Guest-Key"] ?? "";
                if (guest.Length == 0) return Error(400, "Falta la clave de invitado.", out status);
                List<Dictionary<string, object>> queue;
                if (!guestQueues.TryGetValue(guest, out queue)) guestQueues[guest] = queue = new List<Dictionary<string, object>>();
                return QueueRoute(route.Substring("account/free-".Length), queue, null, body, out status);
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !sessions.TryGetValue(authorization.Substring(7), out account)) return Error(401, "Inicia sesión de nuevo.", out status);
            switch (route)
            {
                case "account/me": return new { account = Profile(account) };
                case "account/quota":
                    return new { premium = false, used = account.Queue.Count, limit = FreeLimit, remaining = Math.Max(0, FreeLimit - account.Queue.Count), resetAt = DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ") };
                case "account/payments": return new { entries = new object[0] };
                case "account/history": return new { entries = account.History };
                case "account/logout":
                    sessions.Remove(authorization.Substring(7));
                    return new { };
                default: return QueueRoute(route.Substring("account/".Length), account.Queue, account, body, out status);
            }
        }

        /// <summary>queue, queue/add and queue/remove over one queue; an account's adds count against its quota.</summary>
        private object QueueRoute(string route, List<Dictionary<string, object>> queue, Account account, Dictionary<string, object> body, out int status)
        {
            status = 200;
            switch (route)
            {
                case "queue": return new { entries = queue };
                case "queue/add":
                    var items = body.ContainsKey("items") ? ((System.Collections.ArrayList)body["items"]).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
                    if (account != null && queue.Count + items.Count > FreeLimit) return Error(429, "Se alcanzó la cuota de la cuenta gratuita.", out status);
                    var added = new List<long>();
                    foreach (var item in items)
                    {
                        var entry = new Dictionary<string, object> {
                            { "id", nextId++ }, { "videoId", Text(item, "videoId") }, { "title", Text(item, "title") }, { "format", Text(item, "format") },
                            { "ext", Text(item, "ext") }, { "createdAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") } };
                        queue.Add(entry);
                        added.Add((long)entry["id"]);
                        if (account != null)
                            account.History.Add(new Dictionary<string, object> { { "videoId", entry["videoId"] }, { "mode", entry["format"] }, { "startedAt", entry["createdAt"] }, { "status", "en cola" } });
                    }
                    return new { added };
                case "queue/remove":
                    long id = body.ContainsKey("id") ? Convert.ToInt64(body["id"]) : 0;
                    return queue.RemoveAll(e => (long)e["id"] == id) > 0 ? (object)new { } : Error(404, "Ese elemento no está en la cola.", out status);
                default: return Error(404, "Ruta desconocida.", out status);
            }
        }

        private object SendCode(Account account)
        {
            byte[] random = new byte[4];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            account.Code = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("000000");
            Log.WriteLine("verification code for " + account.Email + ": " + account.Code);
            return new { verificationRequired = true, message = "Te enviamos un código de verificación a " + account.Email + "." };
        }

        private static object Profile(Account account) => new { id = account.Id, email = account.Email, nickname = account.Nickname, premiumUntil = (string)null };

        private static string Text(Dictionary<string, object> body, string key) => body.ContainsKey(key) && body[key] != null ? body[key].ToString().Trim() : "";

        private static object Error(int code, string message, out int status, string errorCode = null)
        {
            status = code;
            return new { error = message, code = errorCode };
        }
    }
}
