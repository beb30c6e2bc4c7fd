/*
 * Prepares a unique temp folder holding inbox messages, one dictionary file and a task list, and
 * runs a Portal5 stub server over it on a free loopback port. By default the inbox holds three
 * messages and the server pages results two at a time. Config hands out PortalConfig objects aimed
 * at the server's BaseUrl with every feature switched on. Tests can add inbox messages while the
 * server runs by calling AddInboxMessage. Dispose stops the server before it deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AgentCore;
using Portal5Stub;

namespace AgentTests
{
    /// <summary>
    /// Каталог с входящими сообщениями, справочниками и задачами и запущенная на них заглушка Portal5
    /// </summary>
    public sealed class PortalStub : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the folders of fixtures that run side by side apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        public readonly PortalServer Server;

        public PortalStub(int inboxCount = 3, int pageSize = 2)
        {
            Directory.CreateDirectory(Folder);
            // Message i gets task Zadacha_{i+1}, a creation time (inboxCount - i) hours ago and
            // one file report{i}.xml. With three messages this gives Zadacha_1 at -3h with
            // report0.xml through Zadacha_3 at -1h with report2.xml.
            for (int i = 0; i < inboxCount; i++)
                AddInboxMessage(Guid.NewGuid().ToString(), "Zadacha_" + (i + 1), DateTime.UtcNow.AddHours(-inboxCount + i),
                    ("report" + i + ".xml", "<report n=\"" + i + "\"/>"));
            Directory.CreateDirectory(Path.Combine(Folder, "dictionaries"));
            // Three items; at the default page size of two, reading the dictionary takes two
            // pages.
            File.WriteAllText(Path.Combine(Folder, "dictionaries", "banks.json"),
                "{\"Text\":\"Банки\",\"Date\":\"2026-01-01T00:00:00Z\",\"Items\":[{\"bic\":\"1\"},{\"bic\":\"2\"},{\"bic\":\"3\"}]}");
            // One task per line in the form code;name;description, where the description may be
            // empty.
            File.WriteAllText(Path.Combine(Folder, "tasks.txt"), "Zadacha_1;Отчет;Ежедневный отчет\nZadacha_2;Запрос;\n");
            Server = new PortalServer(new StubOptions
            {
                Port = FreePort(), InboxFolder = Path.Combine(Folder, "inbox"), DictionariesFolder = Path.Combine(Folder, "dictionaries"),
                TasksFile = Path.Combine(Folder, "tasks.txt"), DataFolder = Path.Combine(Folder, "data"), PageSize = pageSize,
                TotalQuota = 100L * 1024 * 1024
            });
            // Started inside the constructor, because Config reads Server.BaseUrl.
            Server.Start();
        }

        /// <summary>
        /// Папка сообщения собирается отдельно и переносится во входящие целиком: заглушка читает новые папки на каждом запросе
        /// </summary>
        public void AddInboxMessage(string id, string task, DateTime created, params (string name, string text)[] files)
        {
            var dir = Path.Combine(Folder, "new", id);
            Directory.CreateDirectory(dir);
            // The format appends Z literally without converting the value, so created has to be a
            // UTC time for the stored date to be correct.
            File.WriteAllText(Path.Combine(dir, "message.json"),
                $"{{\"TaskName\":\"{task}\",\"Title\":\"Сообщение {task}\",\"CreationDate\":\"{created:yyyy-MM-ddTHH:mm:ssZ}\"}}");
            foreach (var (name, text) in files)
                File.WriteAllText(Path.Combine(dir, name), text);
            Directory.CreateDirectory(Path.Combine(Folder, "inbox"));
            // The stub only sees the folder once it is complete, under its final name in the
            // inbox.
            Directory.Move(dir, Path.Combine(Folder, "inbox", id));
        }

        /// <summary>
        /// Each call builds a new object, so a test can change or flag its copy without affecting
        /// other callers. DictonariesList names the single dictionary by its Text.
        /// </summary>
        public PortalConfig Config(string password = "password") => new PortalConfig
        {
            NodeId = "MainNode", Url = Server.BaseUrl, Username = "user", Password = password,
            ReceiveActive = true, SendActive = true, QuotaCheck = true, DictonariesUpdate = true, DictonariesList = "Банки"
        };

        private static int FreePort()
        {
            // Port 0 makes the OS assign a free port. The listener is stopped again right away so
            // the stub server can bind to that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
            // An IOException during cleanup is swallowed, so the temp folder can be left behind
            // without failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
