/*
 * Integration tests for the agent's database layer, run against a real PostgreSQL reached through
 * Npgsql. Each test works in a database supplied by TestDatabase and disposed at the end, so the
 * tests share no rows. The database is driven only through the static DbWorker and DbUtil calls,
 * which report failures through a Result rather than by throwing. The areas covered are schema
 * creation and upgrade, the config file, node settings, queued requests, messages and receipts,
 * rules, events, quotas, dictionaries and time-zone handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AgentCore;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// Covers schema version, the upgrade path and reading and writing the DB config file.
    /// </summary>
    public class DbSchemaAndConfigTests
    {
        [Fact]
        public void CreateDb_NewName_CreatesSchemaOfVersion2()
        {
            using (var db = new TestDatabase())
            {
                // A fresh schema reports version 2, and the Result passed out alongside must be
                // ok.
                Assert.Equal(2, DbWorker.GetDatabaseVersion(out var result));
                Assert.True(result.IsOk, result.ToString());
                Result res = null;
                // The check accepts a null Result passed by ref.
                Assert.True(DbWorker.CheckDatabaseConnection(ref res));
            }
        }

        [Fact]
        public void UpgradeDb_BringsVersion1To2()
        {
            using (var db = new TestDatabase(false))
            {
                // The schema is created explicitly here, so this test controls the starting state
                // before downgrading it.
                DbUtil.CreateDb(db.Config, out var result, _ => { });
                // Makes a version-2 schema look like version 1: it removes the last_recv_time
                // column and sets db_version to 1, which GetDatabaseVersion then reads back.
                DbWorker.ExecuteScript("ALTER TABLE tr_nodes DROP COLUMN last_recv_time; UPDATE tr_parameters SET value = '1' WHERE name = 'db_version'", true, out result);
                Assert.Equal(1, DbWorker.GetDatabaseVersion(out result));

                var lines = new List<string>();
                // The upgrade reports progress through the callback, which is why the test expects
                // collected lines afterwards.
                DbUtil.UpgradeDb(db.Config, 1, ref result, lines.Add);
                Assert.True(result.IsOk, result.ToString());
                Assert.NotEmpty(lines);
                Assert.Equal(2, DbWorker.GetDatabaseVersion(out result));
                // Saving LastRecvTime succeeds only if the upgrade restored the last_recv_time
                // column dropped above.
                DbWorker.SaveLastRecvTime(new PortalConfig { NodeId = "MainNode", LastRecvTime = DateTime.Now }, out result);
                Assert.True(result.IsOk, result.ToString());
            }
        }

        [Fact]
        public void CreateDb_UnreachableServer_ReportsDbCreateError()
        {
            var config = TestDatabase.NewConfig();
            // A wrong password makes CreateDb fail, and the failure is reported as DbCreateError
            // in the Result rather than thrown.
            config.Password = "wrong-password";
            DbUtil.CreateDb(config, out var result, _ => { });
            Assert.Equal(ErrorCode.DbCreateError, result.Error);
        }

        [Fact]
        public void DbConfig_IsSavedWithEncryptedPassword_AndReadBack()
        {
            var file = Path.GetTempFileName();
            // The address holds two hosts separated by a comma, one of them with a port, and must
            // round-trip unchanged.
            var config = new DbConfig { Address = "db1:5432,db2", User = "agent", Password = "secret", DbName = "obvorio", NodeId = "MainNode" };
            config.SaveConfig(file);
            // The password must not appear in plain text in the saved file.
            Assert.DoesNotContain("secret", File.ReadAllText(file));
            var read = DbConfig.ReadConfig(file);
            Assert.Equal(("db1:5432,db2", "agent", "secret", "obvorio", "MainNode"), (read.Address, read.User, read.Password, read.DbName, read.NodeId));
            Assert.True(read.IsValid());

            // Inserting a character right after the <Password> tag spoils the stored value;
            // reading it back then gives an empty password instead of an exception.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Password>", "<Password>x"));
            Assert.Equal("", DbConfig.ReadConfig(file).Password);
            // A missing file yields null rather than an exception.
            Assert.Null(DbConfig.ReadConfig(file + ".missing"));
            File.Delete(file);
        }

        [Fact]
        public void DbConfig_BadAddressOrEmptyField_IsRefused()
        {
            // A non-numeric port and an empty entry between two commas are both refused.
            Assert.False(DbConfig.IsAddressValid("db1:port"));
            Assert.False(DbConfig.IsAddressValid("db1,,db2"));
            var config = new DbConfig { Address = "db 1", User = "agent", Password = "p", DbName = "d" };
            // A space inside the address makes CheckIsValid throw RctException, and the message
            // names the address.
            Assert.Contains("адрес", Assert.Throws<RctException>(() => config.CheckIsValid()).Message);
            config.Address = "db1";
            // A DbName made only of whitespace counts as empty.
            config.DbName = " ";
            Assert.Contains("имя БД", Assert.Throws<RctException>(() => config.CheckIsValid()).Message);
            // IsValid reports the same failure as false instead of throwing.
            Assert.False(config.IsValid());
        }

        [Fact]
        public void InstallDbConfigFromTemplate_WritesConfigThatIsReadBack()
        {
            // A unique name in the temp directory, so the file does not exist before the install.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            // With true the template is written, and the returned text is only logged.
            AnLogger.Info(ConfigUtils.InstallDbConfigFromTemplate(file, true));
            var config = DbConfig.ReadConfig(file);
            Assert.True(config.IsValid());
            // The template's password is expected to be postgres.
            Assert.Equal("postgres", config.Password);
            // With false and an existing file, the returned text reports that the file already
            // exists.
            Assert.Contains("уже существует", ConfigUtils.InstallDbConfigFromTemplate(file, false));
            File.Delete(file);
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own database and Dispose
    /// drops it afterwards.
    /// </summary>
    public class DbNodesAndRequestsTests : IDisposable
    {
        private readonly TestDatabase db = new TestDatabase();
        public void Dispose() => db.Dispose();

        /// <summary>
        /// Builds a node marked IsNew with receiving on; ReceiptCheckDepthHours is left unset so
        /// its stored default can be checked.
        /// </summary>
        private static PortalConfig Node(string id, string url) => new PortalConfig
        {
            NodeId = id, Url = url, Username = "user", Password = "password", ReceiveActive = true, IsNew = true, DictonariesList = "Банки"
        };

        [Fact]
        public void PortalConfig_SaveCheckDelete_QueueUpdateConfigRequests()
        {
            var node = Node("MainNode", "http://127.0.0.1:5050/back/rapi2");
            // The check must pass before saving, and its Result is then reused by ref in the save.
            Assert.True(DbWorker.CheckPortalConfigCanBeSaved(node, out var dbResult).IsOk);
            DbWorker.SavePortalConfig(node, ref dbResult);
            Assert.True(dbResult.IsOk, dbResult.ToString());
            // Saving clears IsNew on the passed object.
            Assert.False(node.IsNew);

            var stored = Assert.Single(DbWorker.GetNodesList(out var result));
            Assert.False(stored.IsDifferent(node));
            // 72 is the depth expected when the node does not set it.
            Assert.Equal(72, stored.ReceiptCheckDepthHours);

            // The same NodeId is refused with a message saying it already exists.
            Assert.Contains("уже существует", DbWorker.CheckPortalConfigCanBeSaved(Node("MainNode", "http://other"), out _).Message);
            // A different NodeId with an already stored URL is refused as well, and the message
            // names the address.
            Assert.Contains("Адрес", DbWorker.CheckPortalConfigCanBeSaved(Node("Second", node.Url), out _).Message);
            // A NodeId containing a space is refused.
            Assert.False(DbWorker.CheckPortalConfigCanBeSaved(Node("bad id", "http://x"), out _).IsOk);

            stored.LastRecvTime = new DateTime(2026, 12, 1, 10, 0, 0);
            DbWorker.SaveLastRecvTime(stored, out result);
            Assert.Equal(stored.LastRecvTime, DbWorker.GetNodesList("MainNode", out result).Single().LastRecvTime);

            DbWorker.SaveMsgRule(new MessageRule { NodeId = "MainNode", Name = "r" }, out result);
            // The rule saved just before belongs to this node, so the empty rule list below shows
            // that deleting a node also removes its rules.
            DbWorker.DeletePortalConfig("MainNode", out result);
            Assert.True(result.IsOk, result.ToString());
            Assert.Empty(DbWorker.GetNodesList(null, out result));
            Result r = null;
            Assert.Empty(DbWorker.GetMsgRules("MainNode", ref r, false));

            var requests = DbWorker.GetRequests(RequestState.New, "MainNode", out result);
            // The save and the delete are expected to each queue one UpdateConfig request for the
            // node, giving 2.
            Assert.Equal(2, requests.Count(q => q.Type == RequestType.UpdateConfig));
            DbWorker.CancelUpdateNodeRequestst(out result);
            // A null node id reads New requests of every node; none may remain after the cancel.
            Assert.Empty(DbWorker.GetRequests(RequestState.New, null, out result));
        }

        [Fact]
        public void Request_ParamKeepsItsType_AndStateChanges()
        {
            // A send request carrying two file paths and a local guid, which GetMsgGuid must
            // return later.
            var send = new Message2Send { Title = "T", TaskName = "Zadacha_137", FilePaths = new[] { "/tmp/a", "/tmp/b" }, LocalGuid = Guid.NewGuid().ToString() };
            // One parameter of each kind a request can carry, including a plain string and null,
            // to check each is stored and read back with its type.
            var parameters = new object[]
            {
                Guid.NewGuid().ToString(), send, new MessageFilter { MessageId = "x", ForceLoad = true },
                new DatePeriod { MinDateTime = new DateTime(2026, 1, 1) }, new Messages2Delete { Inbox = true, MsgIds = "a;b" }, null
            };
            foreach (var param in parameters)
                DbWorker.SaveRequest(new Request { State = RequestState.NeedInsert, Type = RequestType.LoadMessages, NodeId = "MainNode", Param = param }, out _);

            // Every request was saved as NeedInsert and LoadMessages, yet the test expects them
            // back as Saved and LogReceive.
            var requests = DbWorker.GetRequests(RequestState.Saved, null, out var result);
            Assert.Equal(parameters.Length, requests.Count);
            Assert.All(requests, q => Assert.Equal(RequestType.LogReceive, q.Type));
            // The requests are expected to come back in the order they were saved, so index i
            // matches parameters[i].
            Assert.Equal(parameters[0], requests[0].Param);
            Assert.Equal(send.FilePaths, Assert.IsType<Message2Send>(requests[1].Param).FilePaths);
            Assert.True(Assert.IsType<MessageFilter>(requests[2].Param).ForceLoad);
            Assert.Equal(new DateTime(2026, 1, 1), Assert.IsType<DatePeriod>(requests[3].Param).MinDateTime);
            Assert.Equal("a;b", Assert.IsType<Messages2Delete>(requests[4].Param).MsgIds);
            Assert.Null(requests[5].Param);
            Assert.Equal(send.LocalGuid, requests[1].GetMsgGuid());

            var request = requests[0];
            // The state change succeeds when the object still holds the state the stored row has,
            // and it updates the object.
            Assert.True(DbWorker.UpdateRequestState(request, RequestState.Processing, out result));
            Assert.Equal(RequestState.Processing, request.State);
            request.State = RequestState.New;
            Assert.False(DbWorker.UpdateRequestState(request, RequestState.Processing, out result)); // уже не ожидает

            // Sets the state by DbId with an error text, which GetRequest returns in ErrorDesc.
            DbWorker.SetRequestState(request.DbId, RequestState.Error, "причина", out result);
            var stored = DbWorker.GetRequest(request.DbId, out result);
            Assert.Equal((RequestState.Error, "причина"), (stored.State, stored.ErrorDesc));
            // An id with no stored row gives null.
            Assert.Null(DbWorker.GetRequest(100000, out result));

            // A parameter of a type the request cannot store is refused with a Validation error.
            DbWorker.SaveRequest(new Request { Param = new object() }, out result);
            Assert.Equal(ErrorCode.Validation, result.Error);
        }

        [Fact]
        public void Parameters_LiveTs_Events_Quota_Dictionaries_Checkup()
        {
            // Before live_ts is saved, GetLiveTs gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, DbWorker.GetLiveTs(out var result));
            var now = DateTime.Now;
            // The round-trip ("o") format keeps the full tick precision, so the value read back
            // equals now exactly.
            DbWorker.SaveParameter("live_ts", now.ToString("o"), out result);
            Assert.Equal(now, DbWorker.GetLiveTs(out result));
            // The test expects 7, the value passed as the fallback.
            Assert.Equal(7, DbWorker.GetDatabaseParameterInt("db_extension_version", 7, out result));

            DbWorker.SaveEvent("MainNode", "получено сообщение", EventType.System, "g1", null, 5, out result);
            DbWorker.SaveEvent("MainNode", "ошибка отправки", EventType.Error, null, null, null, out result);
            DbWorker.SaveEvent("TestNode", "ошибка", EventType.Warning, null, null, null, out result);
            // Matching "ОТПРАВ" against "ошибка отправки" shows the text filter ignores case;
            // DateFrom and DateTo set to the same day still cover the whole day.
            var filter = new EventsSqlFilter { NodeId = "MainNode", EventTypeFilter = EventType.Error, InfoFilter = "ОТПРАВ", DateFrom = DateTime.Today, DateTo = DateTime.Today };
            filter.AddOrder("tr_events.id", SqlOrderType.Desc);
            var ev = Assert.Single(DbWorker.GetEventsList(filter, out result));
            Assert.Equal(("ошибка отправки", "Ошибка"), (ev.Info, ev.TypeStr));
            // An empty filter returns every event of every node, here 3.
            Assert.Equal(3, DbWorker.GetEventsList(new EventsSqlFilter(), out result).Count);
            // The event saved as Warning is expected to be found by a Warn filter and to come back
            // with Type Warn.
            Assert.Equal(EventType.Warn, DbWorker.GetEventsList(new EventsSqlFilter { EventTypeFilter = EventType.Warn }, out result).Single().Type);

            // A node without quota data gives null.
            Assert.Null(DbWorker.GetQuotaInfo("MainNode", out result));
            DbWorker.UpdateQuotaInfo("MainNode", new Quota { TotalQuota = 1000, UsedQuota = 950, MessageSize = 10 }, ref result);
            var quota = DbWorker.GetQuotaInfo("MainNode", out result);
            // The expected free space 5 is (1000 − 950) / 10, the remaining quota in units of
            // MessageSize.
            Assert.Equal((1000L, 950L, 5L), (quota.TotalQuota, quota.UsedQuota, quota.FreeSpace));
            // Ts is expected to be set at update time, within the last minute.
            Assert.True(quota.Ts > DateTime.Now.AddMinutes(-1));

            // An unknown dictionary gives null.
            Assert.Null(DbWorker.GetDictionaryInfo("MainNode", "banks", ref result));
            var items = new List<Dictionary<string, string>> { new Dictionary<string, string> { ["bic"] = "1" } };
            DbWorker.UpdateDictionary("MainNode", new DictionaryInfo { Id = "banks", Text = "Банки", Date = new DateTime(2026, 1, 1), Items = items }, ref result);
            var dict = DbWorker.GetDictionaryInfo("MainNode", "banks", ref result);
            Assert.Equal(("Банки", new DateTime(2026, 1, 1), "1"), (dict.Text, dict.Date, dict.Items[0]["bic"]));

            // A filter saved without NodeId is expected to apply to every node, so MainNode sees
            // it and TestNode sees it next to its own, giving 2.
            DbWorker.SaveCheckupFilter(new CheckupFilter { Zadacha = "Zadacha_3-1", Name = "Zadacha_3-1" }, out result);
            DbWorker.SaveCheckupFilter(new CheckupFilter { NodeId = "TestNode", Zadacha = "Zadacha_2" }, out result);
            Assert.Equal("Zadacha_3-1", Assert.Single(DbWorker.GetCheckupFilters("MainNode", out result)).Zadacha);
            Assert.Equal(2, DbWorker.GetCheckupFilters("TestNode", out result).Count);

            // A query on a missing column sets IsDbError instead of throwing.
            DbWorker.ExecuteScript("SELECT no_such_column FROM tr_events", false, out result);
            Assert.True(result.IsDbError);
        }
    }

    /// <summary>
    /// Covers messages, receipts, correlation chains, deletion, time-zone handling, rules and the
    /// licence check, each test in its own database.
    /// </summary>
    public class DbMessagesAndRulesTests : IDisposable
    {
        private readonly TestDatabase db = new TestDatabase();
        public void Dispose() => db.Dispose();

        /// <summary>
        /// Builds a message with one file and no receipts; CreationDate is turned into UTC before
        /// it is stored.
        /// </summary>
        private static Message Msg(string type, string task, DateTime created, string correlationId = null) => new Message
        {
            Id = Guid.NewGuid().ToString(), NodeId = "MainNode", Type = type, TaskName = task, Title = "Отчет " + task, Status = "new",
            CreationDate = created.ToUniversalTime(), CorrelationId = correlationId,
            Files = new[] { new Files { Id = "f1", Name = "a.xml", Size = 3 } }, Receipts = new Receipt[0]
        };

        [Fact]
        public void Message_NewThenKnown_ReceiptsSavedOnce_ReceiptFilesTracked()
        {
            var msg = Msg("outbox", "Zadacha_137", DateTime.Now);
            msg.Receipts = new[] { new Receipt { Id = "r1", Status = "delivered", Files = new[] { new Files { Id = "rf", Name = "receipt.xml", Size = 5 } } } };
            Result result = null;
            // A message not yet stored is marked IsNew.
            DbWorker.GetMessageDbInfo(msg, ref result);
            Assert.True(msg.IsNew);

            // The local file path is set before saving so that it can be read back for the same
            // message later.
            msg.Files[0].NameFull = "/tmp/a.xml";
            msg.Files[0].IsLocal = true;
            DbWorker.SaveMessage(msg, ref result);
            Assert.True(result.IsOk, result.ToString());
            // Right after the save the receipt file "rf" is not yet marked loaded, and the check
            // is expected to return true.
            Assert.True(DbWorker.CheckMessageReceiptFiles(msg, ref result));

            var again = Msg("outbox", "Zadacha_137", DateTime.Now);
            again.Id = msg.Id;
            again.Receipts = new[]
            {
                new Receipt { Id = "r1", Files = new[] { new Files { Id = "rf", Size = 5 } } },
                new Receipt { Id = "r2", Status = "registered", Files = new Files[0] }
            };
            // For a stored message the call fills DbId and the file's local path from the
            // database.
            DbWorker.GetMessageDbInfo(again, ref result);
            Assert.False(again.IsNew);
            Assert.Equal(msg.DbId, again.DbId);
            Assert.Equal("/tmp/a.xml", again.Files[0].NameFull);
            again.Status = "registered";
            // Only r2 is new, so 1 receipt is saved; repeating the call saves 0 because no receipt
            // is added twice.
            Assert.Equal(1, DbWorker.SaveMessageReceipt(again, false, ref result));
            Assert.Equal(0, DbWorker.SaveMessageReceipt(again, false, ref result));

            again.Receipts[0].FilesLoaded = 1;
            DbWorker.UpdateMessageReceiptFiles(again, ref result);
            // After FilesLoaded is recorded, the check is expected to return false.
            Assert.False(DbWorker.CheckMessageReceiptFiles(again, ref result));

            var stored = DbWorker.GetMessagesList(new MessagesSqlFilter { NodeId = "MainNode" }, true, out result).Single();
            // The stored status follows the update, both receipts are kept, and an outbox message
            // has IsInbox false.
            Assert.Equal(("registered", 2, false), (stored.Status, stored.Receipts.Length, stored.IsInbox));
        }

        [Fact]
        public void MessagesList_Correlated_AndDeletion()
        {
            // Noon keeps the messages inside today even after the 5- and 10-minute offsets.
            var today = DateTime.Today.AddHours(12);
            var old = Msg("inbox", "Zadacha_1", today.AddDays(-10));
            var root = Msg("inbox", "Zadacha_2", today);
            // reply points to root and answer points to reply, forming a chain; orphan points to
            // an id that is not stored.
            var reply = Msg("outbox", "Zadacha_3", today.AddMinutes(5), root.Id);
            var answer = Msg("inbox", "Zadacha_4", today.AddMinutes(10), reply.Id);
            var orphan = Msg("inbox", "Zadacha_5", today, Guid.NewGuid().ToString());
            Result result = null;
            foreach (var m in new[] { old, root, reply, answer, orphan })
                DbWorker.SaveMessage(m, ref result);

            // Only root matches: old is outside the date range, reply is outgoing, and the others
            // carry other task names; the lowercase text matches "Zadacha_2" regardless of case.
            var filter = new MessagesSqlFilter { NodeId = "MainNode", IoTypeFilter = IoType.In, DateFrom = DateTime.Today, DateTo = DateTime.Today, InfoFilter = "zadacha_2", SqlInterval = new SqlFilterInterval(10) };
            filter.AddOrder("date_msg", SqlOrderType.Desc);
            Assert.Equal(root.Id, Assert.Single(DbWorker.GetMessagesList(filter, false, out result)).Id);
            // MsgIds takes database ids joined by commas.
            Assert.Equal(2, DbWorker.GetMessagesList(new MessagesSqlFilter { MsgIds = old.DbId + "," + reply.DbId }, false, out result).Count);

            // The chain is gathered from the last message backwards and returned root first.
            var chain = DbWorker.GetCorrelatedMessages(answer, true, out result);
            Assert.Equal(new[] { root.Id, reply.Id, answer.Id }, chain.Select(m => m.Id));
            // When the referenced message is unknown, a placeholder marked IsNew is returned, with
            // the CorrelationId as its Id.
            var placeholder = DbWorker.GetCorrelatedMessages(orphan, false, out result);
            Assert.True(placeholder[0].IsNew);
            Assert.Equal(orphan.CorrelationId, placeholder[0].Id);

            // Deletes incoming messages up to yesterday, which removes only old; true makes it
            // also queue a DeleteFromService request naming old's Id.
            DbWorker.DeleteMessages(new Messages2Delete { NodeId = "MainNode", Inbox = true, DateTo = DateTime.Today.AddDays(-1) }, true, ref result);
            Assert.True(result.IsOk, result.ToString());
            var request = DbWorker.GetRequests(RequestState.New, "MainNode", out result).Single();
            Assert.Equal(RequestType.DeleteFromService, request.Type);
            var m2d = Assert.IsType<Messages2Delete>(request.Param);
            Assert.Equal((old.Id, true, false), (m2d.MsgIds, m2d.Inbox, m2d.Outbox));

            DbWorker.SaveEvent("MainNode", "e", EventType.Info, reply.Id, null, null, out result);
            // The event tied to reply goes with it, so no events remain; root and orphan are left,
            // and the earlier request is the only one, since false queued nothing new.
            DbWorker.DeleteMessages(new List<Message> { reply, answer }, false, true, out result);
            Assert.Empty(DbWorker.GetEventsList(new EventsSqlFilter(), out result));
            Assert.Equal(2, DbWorker.GetMessagesList(new MessagesSqlFilter(), false, out result).Count);
            Assert.Single(DbWorker.GetRequests(RequestState.New, null, out result));
        }

        [Fact]
        public void Dates_KeepTheirInstant_InADatabaseOfAnotherTimeZone()
        {
            // часовой пояс БД позади пояса процесса: граница периода, прочитанная сервером как своё время, сместилась бы позже
            DbWorker.ExecuteScript("DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET timezone TO ''America/Caracas''', current_database()); END $$", false, out var result);
            Assert.True(result.IsOk, result.ToString());
            // Clearing the pools forces new connections, which pick up the new database time zone
            // that existing sessions would not see.
            Npgsql.NpgsqlConnection.ClearAllPools();

            var created = new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc);
            var msg = Msg("inbox", "Zadacha_1", created);
            var afterMidnight = Msg("inbox", "Zadacha_2", DateTime.Today.AddMinutes(1));
            DbWorker.SaveMessage(msg, ref result);
            DbWorker.SaveMessage(afterMidnight, ref result);
            // The UTC instant read back must equal the one stored, whatever the server's zone.
            Assert.Equal(created, DbWorker.GetMessagesList(new MessagesSqlFilter { MsgIds = msg.DbId.ToString() }, false, out result).Single().CreationDate);
            var today = new MessagesSqlFilter { NodeId = "MainNode", DateFrom = DateTime.Today };
            Assert.Equal(afterMidnight.Id, Assert.Single(DbWorker.GetMessagesList(today, false, out result)).Id);
            // Deleting from today on removes afterMidnight only, leaving msg as the single
            // message.
            DbWorker.DeleteMessages(new Messages2Delete { NodeId = "MainNode", Inbox = true, DateFrom = DateTime.Today }, false, ref result);
            Assert.Equal(msg.Id, Assert.Single(DbWorker.GetMessagesList(new MessagesSqlFilter(), false, out result)).Id);

            var now = DateTime.Now;
            DbWorker.SavePortalConfig(new PortalConfig { NodeId = "MainNode", Url = "http://127.0.0.1/back/rapi2" }, ref result);
            DbWorker.SaveLastRecvTime(new PortalConfig { NodeId = "MainNode", LastRecvTime = now }, out result);
            // Compared with a 1 ms tolerance because the stored value may lose sub-millisecond
            // ticks.
            Assert.Equal(now, DbWorker.GetNodesList("MainNode", out result).Single().LastRecvTime.Value, TimeSpan.FromMilliseconds(1));
        }

        [Fact]
        public void Rules_ActiveByPriority_FitTaskAndSubject_RuleEvents()
        {
            // Lower Priority comes first when rules are read, so this rule with 2 sorts after
            // "any" with 1.
            var copy = new MessageRule { NodeId = "MainNode", Name = "copy", Priority = 2 };
            // The task name filter takes a list separated by commas and spaces.
            copy.Filters.List.Add(new MsgFilter(FilterKey.Taskname, "Zadacha_159, Zadacha_131"));
            // Two save paths separated by a semicolon, one with the {task} pattern.
            copy.Actions.List.Add(new MsgAction(ActionKey.SavePath, "/tmp/a;/tmp/{task}"));
            var any = new MessageRule { NodeId = "MainNode", Name = "any", Priority = 1 };
            any.Filters.List.Add(new MsgFilter(FilterKey.Taskname, "*"));
            any.Filters.List.Add(new MsgFilter(FilterKey.Subject, "отчет"));
            any.Actions.List.Add(new MsgAction(ActionKey.Save, null));
            // An inactive rule is stored but left out when only active rules are requested.
            var off = new MessageRule { NodeId = "MainNode", Name = "off", IsActive = false };
            foreach (var rule in new[] { copy, any, off })
                DbWorker.SaveMsgRule(rule, out _);

            Result result = null;
            var rules = DbWorker.GetMsgRules("MainNode", ref result, true);
            // Active rules only, in ascending priority, so "off" is missing.
            Assert.Equal(new[] { "any", "copy" }, rules.Select(r => r.Name));
            Assert.Equal(3, DbWorker.GetMsgRules("MainNode", ref result, false).Count);
            // The SavePath action is expected to come back with key Copy.
            Assert.Equal(ActionKey.Copy, rules[1].Actions.List[0].Key);

            var msg = Msg("inbox", "Zadacha_131", DateTime.Now);
            Assert.True(rules[1].Fits(msg));
            // The subject filter "отчет" matches the title regardless of case, and "*" matches any
            // task.
            Assert.True(rules[0].Fits(msg)); // "Отчет Zadacha_131"
            msg.TaskName = "Zadacha_1";
            msg.Title = "Письмо";
            Assert.False(rules[1].Fits(msg));
            Assert.False(rules[0].Fits(msg));
            // A rule with no filters fits any message.
            Assert.True(new MessageRule().Fits(msg));

            // Clearing the clone's filters must leave the original's list untouched, so the lists
            // are not shared.
            var clone = (MessageRule)rules[1].Clone();
            clone.Filters.List.Clear();
            clone.Name = "changed";
            // The clone keeps the original DbId, so saving it updates that rule, still second by
            // priority.
            DbWorker.SaveMsgRule(clone, out result);
            Assert.Single(rules[1].Filters.List);
            Assert.Equal("changed", DbWorker.GetMsgRules("MainNode", ref result, true)[1].Name);
            Assert.Contains("{task}", MessageRule.GetPatternsInfo());

            DbWorker.SaveMessage(msg, ref result);
            // Links the saved message to the rule that fitted it.
            DbWorker.SaveMsgRuleEvent(msg.DbId, rules[0].DbId, ref result);
            Assert.True(result.IsOk, result.ToString());
        }

        [Fact]
        public void License_KeyIsNeverConfirmed()
        {
            // An empty key is refused.
            Assert.False(LicenseUtil.GetLicenseInfo("user", "").IsOk);
            // A whitespace key is reported as not set.
            Assert.Contains("не задан", LicenseUtil.GetLicenseInfo("user", " ").ToString());
            var info = LicenseUtil.GetLicenseInfo("user", "ABCD-1234");
            Assert.False(info.IsOk);
            // Any other key is refused as not confirmed, so no key makes the result ok.
            Assert.Contains("не подтвержден", info.ToString());
        }
    }
}
