// Stand-in for the Portal5 REST API (not the real portal): a small HTTP server on 127.0.0.1 that keeps
// its messages in memory and its files on disk, for the agent's tests and local runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal5Stub
{
    public class StubOptions
    {
        public int Port = 5050;
        public string User = "user";
        public string Password = "password";
        public string InboxFolder;
        public string DictionariesFolder;
        public string TasksFile;
        public string DataFolder = Path.Combine(Path.GetTempPath(), "portal5stub");
        public long TotalQuota = 10L * 1024 * 1024 * 1024;
        public long MessageSize = 2L * 1024 * 1024 * 1024;
        public int PageSize = 100;

        public static StubOptions Parse(string[] args)
        {
            var o = new StubOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(v); break;
                    case "--user": o.User = v; break;
                    case "--password": o.Password = v; break;
                    case "--inbox": o.InboxFolder = v; break;
                    case "--dictionaries": o.DictionariesFolder = v; break;
                    case "--tasks": o.TasksFile = v; break;
                    case "--data": o.DataFolder = v; break;
                    case "--quota": o.TotalQuota = long.Parse(v); break;
                    case "--message-size": o.MessageSize = long.Parse(v); break;
                    case "--page-size": o.PageSize = int.Parse(v); break;
                    default: throw new ArgumentException("Неизвестный параметр " + args[i]);
                }
            }
            return o;
        }
    }

    public class StubFile
    {
        public string Id, Name, Description, SignedFile;
        public bool Encrypted;
        public long Size;
        [JsonIgnore] public string Path;
        [JsonIgnore] public long Received;
    }

    public class StubReceipt
    {
        public string Id, Status, Message;
        public DateTime ReceiveTime, StatusTime;
        public List<StubFile> Files = new List<StubFile>();
    }

    public class StubMessage
    {
        public string Id, CorrelationId, GroupId, Type, Title, Text, Status, TaskName, RegNumber;
        public DateTime CreationDate, UpdatedDate;
        public long TotalSize => Files.Sum(f => f.Size);
        public List<StubFile> Files = new List<StubFile>();
        public List<StubReceipt> Receipts = new List<StubReceipt>();
    }

    public class PortalServer : IDisposable
    {
        private const string Root = "/back/rapi2/";
        private readonly StubOptions options;
        private readonly HttpListener listener = new HttpListener();
        private readonly List<StubMessage> messages = new List<StubMessage>();
        private readonly HashSet<string> inboxDirs = new HashSet<string>();
        private readonly JsonSerializerSettings json = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
        private Thread thread;

        public string BaseUrl => $"http://127.0.0.1:{options.Port}/back/rapi2";
        public IReadOnlyList<StubMessage> Messages { get { lock (messages) return messages.ToList(); } }

        public PortalServer(StubOptions options)
        {
            this.options = options;
            Directory.CreateDirectory(options.DataFolder);
            ReadInbox();
            listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        }

        /// <summary>
        /// Новые папки входящих (и добавленные во время работы) - новые сообщения
        /// </summary>
        private void ReadInbox()
        {
            if (options.InboxFolder != null)
                foreach (var dir in Directory.GetDirectories(options.InboxFolder).OrderBy(d => d).Where(inboxDirs.Add))
                    messages.Add(ReadInboxMessage(dir));
        }

        /// <summary>
        /// Папка - одно входящее сообщение: её файлы и message.json (TaskName, Title, Text, CorrelationId, CreationDate)
        /// </summary>
        private static StubMessage ReadInboxMessage(string dir)
        {
            var info = File.Exists(Path.Combine(dir, "message.json"))
                ? JObject.Parse(File.ReadAllText(Path.Combine(dir, "message.json")))
                : new JObject();
            var name = Path.GetFileName(dir);
            var created = info["CreationDate"] != null ? info.Value<DateTime>("CreationDate").ToUniversalTime() : Directory.GetLastWriteTimeUtc(dir);
            var msg = new StubMessage
            {
                Id = Guid.TryParse(name, out var id) ? id.ToString() : Guid.NewGuid().ToString(),
                Type = "inbox", Status = "new",
                TaskName = (string)info["TaskName"], Title = (string)info["Title"], Text = (string)info["Text"],
                CorrelationId = (string)info["CorrelationId"], RegNumber = (string)info["RegNumber"],
                CreationDate = created, UpdatedDate = created
            };
            foreach (var file in Directory.GetFiles(dir).Where(f => Path.GetFileName(f) != "message.json").OrderBy(f => f))
                msg.Files.Add(new StubFile
                {
                    Id = Guid.NewGuid().ToString(), Name = Path.GetFileName(file), Path = file,
                    Size = new FileInfo(file).Length, Received = new FileInfo(file).Length,
                    Encrypted = file.EndsWith(".enc"), SignedFile = file.EndsWith(".sig") ? Path.GetFileNameWithoutExtension(file) : null
                });
            return msg;
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    lock (messages)
                    {
                        ReadInbox();
                        Handle(ctx.Request, ctx.Response);
                    }
                }
                catch (Exception e)
                {
                    Reply(ctx.Response, 500, new { Message = e.Message });
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }

        private bool Authorized(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(options.User + ":" + options.Password));
            return header == expected;
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            if (!path.StartsWith(Root)) { Reply(response, 404, new { Message = "Not found" }); return; }
            if (!Authorized(request))
            {
                response.AddHeader("WWW-Authenticate", "Basic");
                Reply(response, 401, new { Message = "Unauthorized" });
                return;
            }
            var s = path.Substring(Root.Length).Trim('/').Split('/');
            var m = request.HttpMethod;
            if (s[0] == "messages" && s.Length == 1 && m == "GET") ListMessages(request, response);
            else if (s[0] == "messages" && s.Length == 1 && m == "POST") CreateMessage(request, response);
            else if (s[0] == "messages" && s.Length == 2) MessageById(s[1], m, response);
            else if (s[0] == "messages" && s.Length == 5 && s[4] == "createUploadSession" && m == "POST") CreateUploadSession(s[1], s[3], response);
            else if (s[0] == "messages" && s.Length == 5 && s[4] == "download" && m == "GET") DownloadFile(s[1], null, s[3], response);
            else if (s[0] == "messages" && s.Length == 7 && s[6] == "download" && m == "GET") DownloadFile(s[1], s[3], s[5], response);
            else if (s[0] == "upload" && s.Length == 3 && m == "PUT") Upload(s[1], s[2], request, response);
            else if (s[0] == "profile" && s.Length == 2 && s[1] == "quota" && m == "GET") GetQuota(response);
            else if (s[0] == "tasks" && m == "GET") GetTasks(response);
            else if (s[0] == "dictionaries" && s.Length == 1 && m == "GET") Reply(response, 200, ReadDictionaries().Select(d => new { d.Id, d.Text, d.Date }));
            else if (s[0] == "dictionaries" && s.Length == 2 && m == "GET") GetDictionary(s[1], request, response);
            else Reply(response, 404, new { Message = "Not found" });
        }

        private void Reply(HttpListenerResponse response, int status, object body)
        {
            response.StatusCode = status;
            response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, json));
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static DateTime? QueryDate(HttpListenerRequest request, string name)
        {
            var v = request.QueryString[name];
            return string.IsNullOrEmpty(v) ? (DateTime?)null : DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        private void ListMessages(HttpListenerRequest request, HttpListenerResponse response)
        {
            var type = request.QueryString["Type"];
            var task = request.QueryString["Task"];
            var min = QueryDate(request, "MinDateTime");
            var max = QueryDate(request, "MaxDateTime");
            int.TryParse(request.QueryString["Page"], out var page);
            var found = messages.Where(x => (string.IsNullOrEmpty(type) || x.Type == type) &&
                                            (string.IsNullOrEmpty(task) || x.TaskName == task) &&
                                            (!min.HasValue || x.CreationDate >= min) && (!max.HasValue || x.CreationDate <= max))
                .OrderBy(x => x.CreationDate).ToList();
            response.AddHeader("EPVV-Total", found.Count.ToString());
            response.AddHeader("EPVV-TotalPages", ((found.Count + options.PageSize - 1) / options.PageSize).ToString());
            Reply(response, 200, found.Skip((Math.Max(page, 1) - 1) * options.PageSize).Take(options.PageSize));
        }

        private StubMessage Find(string id) => messages.FirstOrDefault(x => x.Id == id);

        private void CreateMessage(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            if (string.IsNullOrEmpty((string)body["Task"])) { Reply(response, 400, new { Message = "Task is required" }); return; }
            var now = DateTime.UtcNow;
            var msg = new StubMessage
            {
                Id = Guid.NewGuid().ToString(), Type = "outbox", Status = "draft",
                TaskName = (string)body["Task"], Title = (string)body["Title"], Text = (string)body["Text"],
                CorrelationId = (string)body["CorrelationId"], CreationDate = now, UpdatedDate = now
            };
            foreach (var f in body["Files"] ?? new JArray())
            {
                var file = f.ToObject<StubFile>();
                file.Id = Guid.NewGuid().ToString();
                file.Path = Path.Combine(options.DataFolder, msg.Id + "_" + file.Id);
                msg.Files.Add(file);
            }
            if (msg.TotalSize > options.MessageSize) { Reply(response, 413, new { Message = "Message too large" }); return; }
            messages.Add(msg);
            Reply(response, 200, msg);
        }

        private void MessageById(string id, string method, HttpListenerResponse response)
        {
            var msg = Find(id);
            if (msg == null) { Reply(response, 404, new { Message = "Message not found" }); return; }
            switch (method)
            {
                case "GET":
                    Reply(response, 200, msg);
                    break;
                case "DELETE":
                    // Непрочитанное входящее сообщение удалить нельзя
                    if (msg.Type == "inbox" && msg.Status == "new") { Reply(response, 403, new { Message = "Message is not read" }); return; }
                    messages.Remove(msg);
                    foreach (var f in msg.Files.Where(f => f.Path.StartsWith(options.DataFolder)))
                        File.Delete(f.Path);
                    Reply(response, 200, new { });
                    break;
                case "POST":
                    SendMessage(msg, response);
                    break;
                default:
                    Reply(response, 405, new { Message = "Method not allowed" });
                    break;
            }
        }

        /// <summary>
        /// Отправка черновика: все файлы должны быть загружены; сообщение получает квитанцию с файлом
        /// </summary>
        private void SendMessage(StubMessage msg, HttpListenerResponse response)
        {
            if (msg.Status != "draft") { Reply(response, 400, new { Message = "Message is not a draft" }); return; }
            var notLoaded = msg.Files.FirstOrDefault(f => f.Received != f.Size);
            if (notLoaded != null) { Reply(response, 400, new { Message = $"File {notLoaded.Name} is not uploaded" }); return; }
            var now = DateTime.UtcNow;
            var receipt = new StubReceipt { Id = Guid.NewGuid().ToString(), Status = "delivered", Message = "Сообщение доставлено", ReceiveTime = now, StatusTime = now };
            var receiptPath = Path.Combine(options.DataFolder, msg.Id + "_" + receipt.Id + ".xml");
            File.WriteAllText(receiptPath, $"<receipt message=\"{msg.Id}\" status=\"{receipt.Status}\" time=\"{now:yyyy-MM-ddTHH:mm:ssZ}\"/>");
            receipt.Files.Add(new StubFile { Id = Guid.NewGuid().ToString(), Name = "receipt.xml", Path = receiptPath, Size = new FileInfo(receiptPath).Length });
            msg.Receipts.Add(receipt);
            msg.Status = "delivered";
            msg.UpdatedDate = now;
            Reply(response, 200, new { });
        }

        private void CreateUploadSession(string id, string fileId, HttpListenerResponse response)
        {
            var file = Find(id)?.Files.FirstOrDefault(f => f.Id == fileId);
            if (file == null) { Reply(response, 404, new { Message = "File not found" }); return; }
            File.WriteAllBytes(file.Path, new byte[0]);
            file.Received = 0;
            Reply(response, 200, new { UploadUrl = $"{BaseUrl}/upload/{id}/{fileId}", ExpirationDateTime = DateTime.UtcNow.AddHours(1) });
        }

        /// <summary>
        /// Часть файла по Content-Range: bytes a-b/total
        /// </summary>
        private void Upload(string id, string fileId, HttpListenerRequest request, HttpListenerResponse response)
        {
            var file = Find(id)?.Files.FirstOrDefault(f => f.Id == fileId);
            if (file == null) { Reply(response, 404, new { Message = "File not found" }); return; }
            var range = (request.Headers["Content-Range"] ?? "").Replace("bytes ", "").Split('-', '/');
            if (range.Length != 3 || !long.TryParse(range[0], out var from) || !long.TryParse(range[1], out var to) ||
                !long.TryParse(range[2], out var total) || total != file.Size || from != file.Received || to < from || to >= total)
            {
                Reply(response, 416, new { Message = "Bad Content-Range" });
                return;
            }
            var data = new MemoryStream();
            request.InputStream.CopyTo(data);
            if (data.Length != to - from + 1) { Reply(response, 416, new { Message = "Content length does not match range" }); return; }
            using (var fs = new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                fs.Seek(from, SeekOrigin.Begin);
                data.WriteTo(fs);
            }
            file.Received = to + 1;
            Reply(response, file.Received == file.Size ? 201 : 202, new { NextExpectedRanges = new[] { $"{file.Received}-" } });
        }

        private void DownloadFile(string id, string receiptId, string fileId, HttpListenerResponse response)
        {
            var msg = Find(id);
            var files = receiptId == null ? msg?.Files : msg?.Receipts.FirstOrDefault(r => r.Id == receiptId)?.Files;
            var file = files?.FirstOrDefault(f => f.Id == fileId);
            if (file == null || !File.Exists(file.Path)) { Reply(response, 404, new { Message = "File not found" }); return; }
            if (msg.Type == "inbox" && msg.Status == "new")
                msg.Status = "read";
            var bytes = File.ReadAllBytes(file.Path);
            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void GetQuota(HttpListenerResponse response)
        {
            var used = messages.Sum(x => x.TotalSize + x.Receipts.Sum(r => r.Files.Sum(f => f.Size)));
            Reply(response, 200, new { options.TotalQuota, UsedQuota = used, options.MessageSize });
        }

        /// <summary>
        /// Задачи из файла: строки "код;имя;описание"
        /// </summary>
        private void GetTasks(HttpListenerResponse response)
        {
            var lines = options.TasksFile != null ? File.ReadAllLines(options.TasksFile) : new string[0];
            Reply(response, 200, lines.Where(l => l.Trim().Length > 0).Select(l => l.Split(';'))
                .Select(p => new { Code = p[0], Name = p.ElementAtOrDefault(1), Description = p.ElementAtOrDefault(2) }));
        }

        private class StubDictionary
        {
            public string Id, Text;
            public DateTime Date;
            public JArray Items;
        }

        /// <summary>
        /// Справочник - файл &lt;Id&gt;.json: {Text, Date, Items:[{поле: значение}]}
        /// </summary>
        private List<StubDictionary> ReadDictionaries()
        {
            if (options.DictionariesFolder == null) return new List<StubDictionary>();
            return Directory.GetFiles(options.DictionariesFolder, "*.json").OrderBy(f => f).Select(f =>
            {
                var d = JsonConvert.DeserializeObject<StubDictionary>(File.ReadAllText(f), json);
                d.Id = Path.GetFileNameWithoutExtension(f);
                return d;
            }).ToList();
        }

        private void GetDictionary(string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            var dict = ReadDictionaries().FirstOrDefault(d => d.Id == id);
            if (dict == null) { Reply(response, 404, new { Message = "Dictionary not found" }); return; }
            int.TryParse(request.QueryString["page"], out var page);
            page = Math.Max(page, 1);
            var items = dict.Items ?? new JArray();
            Reply(response, 200, new
            {
                Items = items.Skip((page - 1) * options.PageSize).Take(options.PageSize),
                PaginationInfo = new { TotalItems = items.Count, TotalPages = (items.Count + options.PageSize - 1) / options.PageSize, CurrentPage = page }
            });
        }
    }
}
