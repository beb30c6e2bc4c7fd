/*
 * RunningService is an xUnit class fixture that starts the agent service much as production does.
 * It writes db.cfg for a fresh test database into the service work folder, saves MainNode's portal
 * config and a rule for Zadacha_1, then starts MainThread with a Start task. ServiceJobsTests and
 * ServiceScheduleTests each share one running service across all facts of their class, so later
 * facts see messages, files and DB rows left by earlier ones. Tests steer the service through
 * files in node folders, requests stored in the DB and queued TaskMonitor tasks, and they poll for
 * results with WaitFor. ScheduleService applies extra settings through the protected constructor
 * before the service starts. Dispose stops MainThread, waits for it, and restores the previous
 * db.cfg, since that file lives in the shared work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AgentCore;
using AgentService;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// Сервис, запущенный как в Test.TestService: db.cfg в рабочей папке, новая БД, заглушка Portal5 с входящими,
    /// конфигурация MainNode и правило для Zadacha_1 с действиями Save и SavePath
    /// </summary>
    public class RunningService : IDisposable
    {
        public readonly TestDatabase Db = new TestDatabase();
        /// <summary>
        /// A page size of 100 means every portal listing fits on one page.
        /// </summary>
        public readonly PortalStub Stub = new PortalStub(3, 100);
        public readonly string CopyFolder;
        public readonly MainThread Main;
        private readonly string savedDbCfg;

        public RunningService() : this(null)
        {
        }

        /// <summary>
        /// prepare - изменения конфигурации MainNode и данных до запуска
        /// </summary>
        protected RunningService(Action<RunningService, PortalConfig> prepare)
        {
            CopyFolder = Path.Combine(Stub.Folder, "copy");
            // The existing db.cfg is read before it is overwritten, so Dispose can put it back, or
            // delete it if there was none.
            savedDbCfg = BackupDbCfg();
            Db.Config.SaveConfig(ServiceConfig.DbConfigFileName);
            var config = Stub.Config();
            // Receive cycles run every minute, which keeps the WaitFor timeouts long enough for at
            // least one cycle.
            config.ReceivePeriodMinutes = 1;
            // prepare runs after these defaults, so it can override them. It also runs before the
            // config is saved and the service starts, so its own DB writes and portal calls happen
            // before the first cycle.
            prepare?.Invoke(this, config);
            Result result = null;
            DbWorker.SavePortalConfig(config, ref result);
            var rule = new MessageRule { NodeId = "MainNode", Name = "Отчеты", Priority = 1 };
            rule.Filters.List.Add(new MsgFilter(FilterKey.Taskname, "Zadacha_1"));
            rule.Actions.List.Add(new MsgAction(ActionKey.Save, null));
            // The SavePath value lists two targets separated by ';', and the second uses the
            // {task} placeholder. The receive test expects copies both in CopyFolder and in
            // CopyFolder/Zadacha_1.
            rule.Actions.List.Add(new MsgAction(ActionKey.SavePath, CopyFolder + ";" + CopyFolder + "/{task}"));
            DbWorker.SaveMsgRule(rule, out result);

            // The service must accept the db.cfg written above before MainThread starts.
            Assert.True(ServiceConfig.ReadConfig());
            Main = new MainThread(null, "MainThread", 1);
            // The Start task is queued before RunWorkerAsync, so it is the first thing the worker
            // handles.
            Main.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Start), false);
            Main.RunWorkerAsync();
        }

        /// <summary>
        /// The node is looked up on every access, so tests see the instance that the last
        /// configuration update produced.
        /// </summary>
        public Node Node => AgentService.AgentService.GetNode("MainNode");

        public static string BackupDbCfg()
        {
            // The work folder is created first, so db.cfg can later be written into it even on a
            // clean machine.
            Directory.CreateDirectory(ServiceConfig.ComposeWorkFolder());
            var file = ServiceConfig.DbConfigFileName;
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        public static void RestoreDbCfg(string text)
        {
            if (text == null) File.Delete(ServiceConfig.DbConfigFileName);
            else File.WriteAllText(ServiceConfig.DbConfigFileName, text);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 40)
        {
            // The condition is checked every 200 ms. The assertion fails only when a round finds
            // the condition false after the deadline has passed.
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
                Assert.True(DateTime.Now < end, "не дождались выполнения");
        }

        /// <summary>
        /// Задание, как его сохраняет программа настройки; TaskMonitor запускается сразу, ожидается итог задания
        /// </summary>
        public Request RunRequest(RequestType type, object param)
        {
            var request = new Request { State = RequestState.New, Type = type, NodeId = "MainNode", Param = param };
            DbWorker.SaveRequest(request, out var result);
            Assert.True(result.IsOk, result.ToString());
            // A TaskMonitor task makes the service pick up New requests now.
            Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            Request stored = null;
            // The wait ends at any state ordered at or after Ok, which includes Error. The
            // LoadMessages test relies on this when it expects Error back.
            WaitFor(() => (stored = DbWorker.GetRequest(request.DbId, out _)).State >= RequestState.Ok);
            return stored;
        }

        public bool HasEvent(string text) => DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = text }, out _).Count > 0;

        /// <summary>
        /// Loads MainNode's full message list and matches by id, returning null while the message
        /// is not stored.
        /// </summary>
        public static Message Stored(string id) =>
            DbWorker.GetMessagesList(new MessagesSqlFilter { NodeId = "MainNode" }, true, out _).FirstOrDefault(m => m.Id == id);

        public void Dispose()
        {
            Main.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Stop), false);
            // Up to 90 s is allowed for the Stop task to finish. db.cfg is restored and the stub
            // and database are removed only after that.
            WaitFor(() => !Main.HasCancellationPending(), 90);
            RestoreDbCfg(savedDbCfg);
            Stub.Dispose();
            Db.Dispose();
        }
    }

    public class ServiceJobsTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceJobsTests(RunningService service)
        {
            this.service = service;
            // Every fact starts only after at least one receive cycle has been logged, so the
            // inbox has been fetched at least once.
            RunningService.WaitFor(() => service.HasEvent("цикл получения сообщений"));
        }

        private static Message Stored(string id) => RunningService.Stored(id);

        [Fact]
        public void Start_ReadsConfig_LoadsNodes_KeepsLiveTs()
        {
            using (var connection = new Npgsql.NpgsqlConnection(service.Db.Config.ConnectionString))
            {
                connection.Open();
                // On start the service writes its own version into tr_parameters as sc_version.
                Assert.Equal(Commons.Version, new Npgsql.NpgsqlCommand("SELECT value FROM tr_parameters WHERE name = 'sc_version'", connection).ExecuteScalar());
            }
            Assert.True(MainThread.IsDbOk());
            Assert.True(service.Node.IsFsEnabled);
            Assert.True(Directory.Exists(service.Node.SentFolder));
            // The live timestamp must have been refreshed within the last minute, which shows the
            // service keeps updating it.
            Assert.True(DbWorker.GetLiveTs(out _) > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void PeriodicReceive_SavesMessages_RuleLoadsAndCopies_OthersOnlySaved()
        {
            var inbox = service.Stub.Server.Messages.Where(m => m.Type == "inbox").ToList();
            // The wait covers both the DB rows of all three inbox messages and the rule's copy in
            // the {task} subfolder, because the copy can finish after the rows are stored.
            RunningService.WaitFor(() => inbox.All(m => Stored(m.Id) != null) && File.Exists(Path.Combine(service.CopyFolder, "Zadacha_1", "report0.xml")));
            var matched = inbox.Single(m => m.TaskName == "Zadacha_1");
            // The rule's Save action loads Zadacha_1's files into InFolder/{id}.
            Assert.Equal("<report n=\"0\"/>", File.ReadAllText(Path.Combine(service.Node.InFolder, matched.Id, "report0.xml")));
            Assert.True(File.Exists(Path.Combine(service.CopyFolder, "report0.xml")));
            Assert.NotNull(Stored(matched.Id).RuleId);
            // Zadacha_3 matches no rule, so it is stored without RuleId and its files are never
            // downloaded.
            var other = inbox.Single(m => m.TaskName == "Zadacha_3");
            Assert.Null(Stored(other.Id).RuleId);
            Assert.False(Directory.Exists(Path.Combine(service.Node.InFolder, other.Id)));
            Assert.True(service.HasEvent("сработало правило 'Отчеты'"));
        }

        [Fact]
        public void Send_EnvelopeFromOutFolder_IsSent_ThenReceiptLoaded_BadEnvelopeToError()
        {
            var node = service.Node;
            var data = Path.Combine(service.Stub.Folder, "send");
            Directory.CreateDirectory(data);
            // 1,500,000 zero bytes make the send go through the same chunked upload as the client
            // test.
            File.WriteAllBytes(Path.Combine(data, "f110.zip.enc"), new byte[1500000]);
            File.WriteAllText(Path.Combine(data, "f110.zip.sig"), "sig");
            var envelope = new Message2Send { Title = "Отчет 0409110", TaskName = "Zadacha_137", FilePaths = new[] { Path.Combine(data, "f110.zip.enc"), Path.Combine(data, "f110.zip.sig") } };
            // The file is not a valid envelope, so the service moves it to ErrorFolder and writes
            // a matching .error file.
            File.WriteAllText(Path.Combine(node.OutFolder, "bad.xml"), "not an envelope");
            File.WriteAllText(Path.Combine(node.OutFolder, "f110.xml"), envelope.Serialize());

            RunningService.WaitFor(() => File.Exists(Path.Combine(node.ErrorFolder, "bad.xml.error")) && !File.Exists(Path.Combine(node.OutFolder, "f110.xml")));
            Assert.True(File.Exists(Path.Combine(node.ErrorFolder, "bad.xml")));
            // The envelope is turned into a request, and this TaskMonitor task makes the service
            // process that request.
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => service.Stub.Server.Messages.Any(m => m.TaskName == "Zadacha_137"));
            var sent = service.Stub.Server.Messages.Single(m => m.TaskName == "Zadacha_137");
            RunningService.WaitFor(() => Stored(sent.Id) != null);
            var folder = Path.Combine(node.SentFolder, sent.Id);
            // The sent folder keeps both the data files and a copy of the envelope.
            Assert.True(File.Exists(Path.Combine(folder, "f110.zip.enc")) && File.Exists(Path.Combine(folder, "f110.xml")));
            Assert.True(service.HasEvent("отправлено сообщение 'Отчет 0409110'"));

            // The CheckStatus request causes the receipt to be downloaded, and exactly one
            // receipt.xml must appear under the message's folder.
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.CheckStatus, sent.Id).State);
            RunningService.WaitFor(() => Directory.GetFiles(folder, "receipt.xml", SearchOption.AllDirectories).Length == 1);
            Assert.Equal(1, Stored(sent.Id).Receipts.Single().FilesLoaded);
        }

        [Fact]
        public void DatabaseOutage_EnvelopeGoesToError_SentFilesKept_InboxFetchedAgain()
        {
            var node = service.Node;
            // While tr_requests is renamed, the service cannot record a request for the envelope.
            // The envelope therefore goes to ErrorFolder even though its file path is invalid as
            // well.
            DbWorker.ExecuteScript("ALTER TABLE tr_requests RENAME TO tr_requests_off", false, out _);
            var late = Guid.NewGuid() + ".xml";
            File.WriteAllText(Path.Combine(node.OutFolder, late), new Message2Send { TaskName = "Zadacha_138", FilePaths = new[] { "/none" } }.Serialize());
            RunningService.WaitFor(() => File.Exists(Path.Combine(node.ErrorFolder, late + ".error")));
            // The table is renamed back before the next step, so the second envelope below is sent
            // normally.
            DbWorker.ExecuteScript("ALTER TABLE tr_requests_off RENAME TO tr_requests", false, out _);
            Assert.True(File.Exists(Path.Combine(node.ErrorFolder, late)));

            var file = Path.Combine(service.Stub.Folder, "outage.zip.enc");
            File.WriteAllText(file, "data");
            // Receive cycles logged so far, so the wait below can tell that at least one more
            // cycle ran during the outage.
            var cycles = DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = "цикл получения сообщений (MainNode" }, out _).Count;
            // With tr_msg_in renamed, the inbox message added next cannot be stored during that
            // cycle.
            DbWorker.ExecuteScript("ALTER TABLE tr_msg_in RENAME TO tr_msg_in_off", false, out _);
            var inboxId = Guid.NewGuid().ToString();
            service.Stub.AddInboxMessage(inboxId, "Zadacha_4", DateTime.UtcNow);
            File.WriteAllText(Path.Combine(node.OutFolder, "outage.xml"), new Message2Send { TaskName = "Zadacha_138", FilePaths = new[] { file } }.Serialize());
            // Up to 100 s for the envelope to reach the portal and for another receive cycle to
            // run while the table is still missing.
            RunningService.WaitFor(() => service.Stub.Server.Messages.Any(m => m.TaskName == "Zadacha_138") &&
                DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = "цикл получения сообщений (MainNode" }, out _).Count > cycles, 100);
            DbWorker.ExecuteScript("ALTER TABLE tr_msg_in_off RENAME TO tr_msg_in", false, out _);

            // After the table is restored, the message that failed earlier is fetched again and
            // stored.
            RunningService.WaitFor(() => Stored(inboxId) != null, 100);
            var sent = service.Stub.Server.Messages.Single(m => m.TaskName == "Zadacha_138");
            RunningService.WaitFor(() => Stored(sent.Id) != null, 100);
            // The sent message's row and its file in SentFolder both exist after the outage.
            Assert.Equal(1, Stored(sent.Id).FilesLoaded);
            Assert.True(File.Exists(Path.Combine(node.SentFolder, sent.Id, "outage.zip.enc")));
        }

        [Fact]
        public void QuotaAndDictionaries_Stored_AlsoByRequest()
        {
            RunningService.WaitFor(() => DbWorker.GetQuotaInfo("MainNode", out _) != null);
            Assert.Equal(100L * 1024 * 1024, DbWorker.GetQuotaInfo("MainNode", out _).TotalQuota);
            Result result = null;
            // The dictionary key banks comes from the stub file banks.json, which has three items.
            RunningService.WaitFor(() => DbWorker.GetDictionaryInfo("MainNode", "banks", ref result) != null);
            Assert.Equal(3, DbWorker.GetDictionaryInfo("MainNode", "banks", ref result).Items.Count);

            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.Dictonaries, null).State);
            // Two or more check events mean the Dictonaries request ran a check beyond any
            // periodic one.
            RunningService.WaitFor(() => DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = "Проверка актуальности справочников" }, out _).Count >= 2);
        }

        [Fact]
        public void Requests_LoadCheckPeriodDeleteAndBadParameter()
        {
            var load = service.Stub.Server.Messages.First(m => m.TaskName == "Zadacha_2");
            // Zadacha_2 matches no rule, so its report1.xml appears only because of this explicit
            // LoadMessage request.
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.LoadMessage, load.Id).State);
            RunningService.WaitFor(() => File.Exists(Path.Combine(service.Node.InFolder, load.Id, "report1.xml")));

            var check = service.Stub.Server.Messages.First(m => m.TaskName == "Zadacha_1");
            // After the local row is removed, ApplyRules must fetch the message again and let the
            // rule set RuleId.
            DbWorker.DeleteMessages(new List<Message> { Stored(check.Id) }, false, false, out _);
            Assert.Null(Stored(check.Id));
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.ApplyRules, check.Id).State);
            RunningService.WaitFor(() => Stored(check.Id)?.RuleId != null);

            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.LoadMessages, new DatePeriod { MinDateTime = DateTime.Today.AddDays(-1) }).State);
            // A DatePeriod without MinDateTime ends in Error rather than Ok.
            Assert.Equal(RequestState.Error, service.RunRequest(RequestType.LoadMessages, new DatePeriod()).State);
            Assert.Contains("Некорректный Id", service.RunRequest(RequestType.Check, "not-a-guid").ErrorDesc);

            // The window is ±30 minutes around load's local creation time. Other stub inbox
            // messages lie at least an hour away, so only load is deleted on the portal.
            var period = new Messages2Delete { NodeId = "MainNode", Inbox = true, DateFrom = load.CreationDate.ToLocalTime().AddMinutes(-30), DateTo = load.CreationDate.ToLocalTime().AddMinutes(30) };
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.DeleteMessages, period).State);
            Assert.DoesNotContain(service.Stub.Server.Messages, m => m.Id == load.Id);

            Result result = null;
            // Passing true makes the local delete queue a DeleteFromService request, which the
            // TaskMonitor task below processes.
            DbWorker.DeleteMessages(period, true, ref result);
            var delete = DbWorker.GetRequests(RequestState.New, "MainNode", out _).Single(r => r.Type == RequestType.DeleteFromService);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => DbWorker.GetRequest(delete.DbId, out _).State == RequestState.Ok);
            Assert.False(Directory.Exists(Path.Combine(service.Node.InFolder, load.Id)));
        }

        [Fact]
        public void WrongPassword_PausesPortalCalls_UpdateConfigRestoresThem_UpdateFiltersRebuildsReceive()
        {
            var config = service.Stub.Config("wrong");
            config.ReceivePeriodMinutes = 1;
            Result result = null;
            // The service applies the wrong password only when the UpdateConfiguration request
            // runs.
            DbWorker.SavePortalConfig(config, ref result);
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.UpdateConfiguration, null).State);
            var id = service.Stub.Server.Messages.First(m => m.TaskName == "Zadacha_1").Id;
            // The Check request's portal call fails authorization, and as a result the node stops
            // allowing portal calls.
            DbWorker.SaveRequest(new Request { State = RequestState.New, Type = RequestType.Check, NodeId = "MainNode", Param = id }, out _);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => !service.Node.IsPortalCallsAllowed);
            // A Receive request saved while calls are paused is not run; a warning about the pause
            // is logged instead.
            var pending = new Request { State = RequestState.New, Type = RequestType.Receive, NodeId = "MainNode", Param = id };
            DbWorker.SaveRequest(pending, out _);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => DbWorker.GetEventsList(new EventsSqlFilter { EventTypeFilter = EventType.Warn, InfoFilter = "приостановлены" }, out _).Count > 0);

            config = service.Stub.Config();
            config.ReceivePeriodMinutes = 1;
            // After the correct password is saved, one TaskMonitor run lets portal calls resume,
            // and a second one completes the Receive request left pending.
            DbWorker.SavePortalConfig(config, ref result);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => service.Node.IsPortalCallsAllowed);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => DbWorker.GetRequest(pending.DbId, out _).State == RequestState.Ok);

            // A new checkup filter for Zadacha_3 is picked up by UpdateFilters, and the receive
            // setup it rebuilds logs the filter's task.
            DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = "MainNode", Zadacha = "Zadacha_3" }, out _);
            Assert.Equal(RequestState.Ok, service.RunRequest(RequestType.UpdateFilters, null).State);
            RunningService.WaitFor(() => service.HasEvent("задача=Zadacha_3"));
        }
    }

    /// <summary>
    /// Прием исходящих с глубиной проверки статусов 0 ч, фильтры приема Zadacha_1 и Zadacha_3 и отправленное до запуска сообщение Zadacha_1
    /// </summary>
    public sealed class ScheduleService : RunningService
    {
        /// <summary>
        /// The prepare step turns on outbox receiving with a receipt check depth of 0 hours and
        /// adds receive filters for Zadacha_1 and Zadacha_3. It also sends one message through its
        /// own client before start, so the portal already has an outbox message.
        /// </summary>
        public ScheduleService() : base((service, config) =>
        {
            config.ReceiveOutBox = true;
            config.ReceiptCheckDepthHours = 0;
            foreach (var task in new[] { "Zadacha_1", "Zadacha_3" })
                DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = "MainNode", Zadacha = task }, out _);
            var file = Path.Combine(service.Stub.Folder, "answer.xml");
            File.WriteAllText(file, "<answer/>");
            var client = new AgentHttpClient.PortalHttpClient();
            client.SetPortalConfig(config);
            client.SendMessage(new Message2Send { TaskName = "Zadacha_1", Title = "Ответ", FilePaths = new[] { file } }, out var result);
            Assert.True(result.IsOk, result.ToString());
        })
        {
        }
    }

    public class ServiceScheduleTests : IClassFixture<ScheduleService>
    {
        private readonly ScheduleService service;

        public ServiceScheduleTests(ScheduleService service)
        {
            this.service = service;
        }

        [Fact]
        public void PeriodicReceive_EachCheckupFilter_AsksFromItsOwnLastRun()
        {
            // Zadacha_2 is left out because neither receive filter matches it.
            var inbox = service.Stub.Server.Messages.Where(m => m.Type == "inbox" && m.TaskName != "Zadacha_2").ToList();
            RunningService.WaitFor(() => inbox.All(m => RunningService.Stored(m.Id) != null));
            var added = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
            // Messages added after the first cycles must still be found, which needs each filter
            // to query from its own last run.
            service.Stub.AddInboxMessage(added[0], "Zadacha_1", DateTime.UtcNow);
            service.Stub.AddInboxMessage(added[1], "Zadacha_3", DateTime.UtcNow);
            RunningService.WaitFor(() => added.All(id => RunningService.Stored(id) != null), 100);
        }

        [Fact]
        public void PeriodicReceive_OutboxPastCheckDepth_LoadsReceipt_AndKeepsPeriod()
        {
            // The only outbox message is the one sent during prepare.
            var sent = service.Stub.Server.Messages.Single(m => m.Type == "outbox");
            RunningService.WaitFor(() => RunningService.Stored(sent.Id)?.Receipts.SingleOrDefault()?.FilesLoaded == 1);
            Assert.Single(Directory.GetFiles(Path.Combine(service.Node.SentFolder, sent.Id), "receipt.xml", SearchOption.AllDirectories));
            // Two or more logged receives for Zadacha_1 show that the filter's period keeps being
            // polled after the first one.
            RunningService.WaitFor(() => DbWorker.GetEventsList(new EventsSqlFilter { InfoFilter = "задача=Zadacha_1), получено" }, out _).Count >= 2, 100);
        }

        [Fact]
        public void UpdateConfig_AddedNode_GetsQuotaAndDictionaryJobsOnce()
        {
            var config = service.Stub.Config();
            config.NodeId = "SecondNode";
            // Receiving is off for SecondNode, so only its quota and dictionary jobs are expected.
            config.ReceiveActive = false;
            Result result = null;
            DbWorker.SavePortalConfig(config, ref result);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => DbWorker.GetQuotaInfo("SecondNode", out _) != null && DbWorker.GetDictionaryInfo("SecondNode", "banks", ref result) != null);

            // Saving the same config again and running another update must not add a second
            // dictionary check.
            DbWorker.SavePortalConfig(config, ref result);
            service.Main.AddTask(new RctTask(BwType.TaskMonitor, null, RequestState.New), false);
            RunningService.WaitFor(() => DbWorker.GetRequests(RequestState.Ok, "SecondNode", out _).Count == 2);
            // The three-second pause gives any duplicate dictionary job time to log before the
            // single-event check.
            Thread.Sleep(3000);
            Assert.Single(DbWorker.GetEventsList(new EventsSqlFilter { NodeId = "SecondNode", InfoFilter = "Проверка актуальности справочников" }, out _));
        }
    }

    public class ServiceStartStopTests
    {
        [Fact]
        public void Start_WithoutDbCfg_OrBelowVersion2_IsRefused()
        {
            var saved = RunningService.BackupDbCfg();
            try
            {
                // Without db.cfg, ReadConfig refuses to start.
                File.Delete(ServiceConfig.DbConfigFileName);
                Assert.False(ServiceConfig.ReadConfig());
                using (var db = new TestDatabase())
                {
                    db.Config.SaveConfig(ServiceConfig.DbConfigFileName);
                    // A db_version of 1 is refused. The log lines are counted beforehand so that
                    // only new lines are searched for the message.
                    DbWorker.ExecuteScript("UPDATE tr_parameters SET value = '1' WHERE name = 'db_version'", false, out _);
                    var log = Path.Combine(ServiceConfig.WorkFolder, "logs", "service.log");
                    var earlierLines = File.ReadAllLines(log).Length;
                    Assert.False(ServiceConfig.ReadConfig());
                    Assert.Contains("Версия БД '1'", string.Join("\n", File.ReadAllLines(log).Skip(earlierLines)));
                }
            }
            finally
            {
                RunningService.RestoreDbCfg(saved);
            }
        }

        [Fact]
        public void Stop_EndsWorkers_AndWritesPendingTasks()
        {
            using (var service = new RunningService())
            {
                RunningService.WaitFor(() => service.HasEvent("цикл получения сообщений"));
                // Old .tsk files are removed, so any found after the stop were written by this
                // stop.
                foreach (var tsk in Directory.GetFiles(ServiceConfig.WorkFolder, "*.tsk"))
                    File.Delete(tsk);
                // IsFinished is reset, so WaitOne(0) below reflects only this stop.
                MainThread.IsFinished.Reset();
                service.Main.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Stop), false);
                RunningService.WaitFor(() => !service.Main.HasCancellationPending(), 90);
                Assert.True(MainThread.IsFinished.WaitOne(0));
                // The pending periodic quota check is written to Receiver.tsk when the service
                // stops.
                Assert.Contains("Периодическая проверка Quota", File.ReadAllText(Path.Combine(ServiceConfig.WorkFolder, "Receiver.tsk")));
                Assert.True(File.Exists(Path.Combine(ServiceConfig.WorkFolder, "TaskMonitor.tsk")));
            }
        }
    }
}
