/*
 * Runs PortalHttpClient against a live Portal5 stub that holds three inbox messages, served two to
 * a page. xUnit creates a new class instance for every fact, so each test gets its own stub folder
 * and server. The constructor points the client at that stub. The facts cover paged listing and
 * filtering, loading a message's files, chunked sending followed by receipt download, quota,
 * deletion, tasks and dictionaries, and how error codes and the unauthorized state come back
 * through the result out parameter. Dispose stops the stub and removes its folder.
 */
using System;
using System.IO;
using System.Linq;
using AgentCore;
using AgentHttpClient;
using Xunit;

namespace AgentTests
{
    public class PortalHttpClientTests : IDisposable
    {
        private readonly PortalStub stub = new PortalStub();
        private readonly PortalHttpClient client = new PortalHttpClient();

        public PortalHttpClientTests()
        {
            // The config carries this stub's BaseUrl and the default password, so every call in
            // the test reaches this test's own server.
            client.SetPortalConfig(stub.Config());
        }

        public void Dispose() => stub.Dispose();

        [Fact]
        public void GetMessages_ReadsEveryPage_AndOneMessageById()
        {
            // Three messages at a page size of two means the client has to fetch a second page. A
            // client that stopped after the first page would return 2 and fail the count below.
            var all = client.GetMessages(new MessageFilter { Type = MessageType.Inbox }, out var result);
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal(3, all.Length); // страница по 2 сообщения
            Assert.All(all, m => Assert.True(m.IsInbox));

            var one = client.GetMessages(new MessageFilter { MessageId = all[1].Id }, out result);
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal(all[1].TaskName, Assert.Single(one).TaskName);

            // The stub creates its messages an hour apart, so a lower bound one second before
            // all[2]'s date leaves only that message. The assertion therefore also shows that
            // all[2] is the newest of the three.
            var period = client.GetMessages(new MessageFilter { MinDateTime = all[2].CreationDate.AddSeconds(-1) }, out result);
            Assert.Equal(all[2].Id, Assert.Single(period).Id);
        }

        [Fact]
        public void LoadMessageData_WritesFilesAndEnvelope()
        {
            // An empty filter lists every message, and each stub message has exactly one file
            // report{i}.xml.
            var msg = client.GetMessages(new MessageFilter(), out _)[0];
            var dest = Path.Combine(stub.Folder, "in");
            Assert.True(client.LoadMessageData(msg, dest, false, out var result), result.ToString());
            Assert.Equal(1, msg.FilesLoaded);
            Assert.True(msg.IsNewFlag);
            Assert.Equal("<report n=\"0\"/>", File.ReadAllText(Path.Combine(dest, msg.Id, "report0.xml")));
            // Next to the data files, the client writes an envelope named message_{id}.xml into
            // the same per-message folder.
            Assert.True(File.Exists(Path.Combine(dest, msg.Id, "message_" + msg.Id + ".xml")));
        }

        [Fact]
        public void SendMessage_UploadsInChunks_ThenReceiptIsLoaded_AndMessageDeleted()
        {
            var big = Path.Combine(stub.Folder, "report.zip.enc");
            // 2,621,440 bytes (2.5 MiB) filled with the repeating pattern i*7. If a chunk is
            // dropped, repeated or written at a wrong offset, the stored bytes no longer match the
            // byte-for-byte comparison below.
            var data = Enumerable.Range(0, 2621440).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(big, data);
            File.WriteAllText(big + ".sig", "signature");
            var sent = client.SendMessage(new Message2Send { TaskName = "Zadacha_137", Title = "Отчет", FilePaths = new[] { big, big + ".sig" } }, out var result);
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal("delivered", sent.Status);
            // The server-side copy is found through the stub's in-memory message list, and its
            // file is compared by path on disk.
            var stored = stub.Server.Messages.Single(m => m.Id == sent.Id).Files.Single(f => f.Name == "report.zip.enc");
            Assert.Equal(data, File.ReadAllBytes(stored.Path));

            var sentFolder = Path.Combine(stub.Folder, "sent");
            // Receipt files go under sentFolder/{message id}, which the StartsWith check below
            // confirms.
            client.LoadMessageReceiptsData(sent, sentFolder, out result);
            Assert.True(result.IsOk, result.ToString());
            var receipt = Assert.Single(sent.Receipts);
            Assert.Equal(1, receipt.FilesLoaded);
            Assert.Contains(sent.Id, File.ReadAllText(receipt.Files[0].NameFull));
            Assert.StartsWith(Path.Combine(sentFolder, sent.Id), receipt.Files[0].NameFull);

            var quota = client.GetQuota(out result);
            Assert.True(result.IsOk, result.ToString());
            // Used quota must equal, over every stub message, its total size plus the sizes of all
            // its receipt files.
            Assert.Equal(stub.Server.Messages.Sum(m => m.TotalSize + m.Receipts.Sum(r => r.Files.Sum(f => f.Size))), quota.UsedQuota);
            Assert.Equal(100L * 1024 * 1024, quota.TotalQuota);

            // The return value is the number of messages deleted on the portal.
            Assert.Equal(1, client.DeleteMessage(sent.Id, out result));
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal(0, client.DeleteMessage(sent.Id, out result)); // уже удалено: 404
        }

        [Fact]
        public void DeleteMessage_UnreadInboxMessageIsRefused()
        {
            var msg = client.GetMessages(new MessageFilter(), out _)[0];
            // An unread inbox message is not deleted. The call returns 0, yet the result stays Ok,
            // so the refusal is not reported as an error, and the stub still holds all three
            // messages.
            Assert.Equal(0, client.DeleteMessage(msg.Id, out var result));
            Assert.True(result.IsOk);
            Assert.Equal(3, stub.Server.Messages.Count);
        }

        [Fact]
        public void Tasks_And_Dictionaries_AreRead()
        {
            var tasks = client.GetTasks(out var result);
            Assert.True(result.IsOk, result.ToString());
            // Codes come from tasks.txt in file order. The second line's empty description does
            // not drop the task.
            Assert.Equal(new[] { "Zadacha_1", "Zadacha_2" }, tasks.Select(t => t.Code));

            // Exactly one dictionary is listed, the one named in the config's DictonariesList.
            var dict = Assert.Single(client.GetDictionariesList(out result));
            Assert.Equal("Банки", dict.Text);
            // GetDictionary fills Items on the object passed in rather than returning a new one.
            client.GetDictionary(dict, out result);
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal(new[] { "1", "2", "3" }, dict.Items.Select(i => i["bic"])); // две страницы
        }

        [Fact]
        public void Errors_AreReportedWithTheirCodes()
        {
            // A well-formed but unknown GUID yields MessageNotFound, while a string that is not a
            // GUID yields the separate NoCheckMessageId code.
            client.GetMessages(new MessageFilter { MessageId = Guid.NewGuid().ToString() }, out var result);
            Assert.Equal(ErrorCode.MessageNotFound, result.Error);
            client.GetMessages(new MessageFilter { MessageId = "not-a-guid" }, out result);
            Assert.Equal(ErrorCode.NoCheckMessageId, result.Error);

            var config = stub.Config();
            config.ReceiveActive = false;
            client.SetPortalConfig(config);
            // With ReceiveActive off, GetMessages returns null and reports ReceiveInactive.
            Assert.Null(client.GetMessages(new MessageFilter(), out result));
            Assert.Equal(ErrorCode.ReceiveInactive, result.Error);
        }

        [Fact]
        public void WrongPassword_FlagsConfigUnauthorized_AndStopsReceiving()
        {
            var config = stub.Config("wrong");
            client.SetPortalConfig(config);
            // The stub rejects the wrong password, and the client reports Unathorized.
            client.GetMessages(new MessageFilter(), out var result);
            Assert.Equal(ErrorCode.Unathorized, result.Error);
            // The flag is set on the same PortalConfig object handed to SetPortalConfig.
            Assert.True(config.IsUnathorized());
            // Once that config is flagged, the next receive call is refused with ReceiveInactive
            // instead of reporting Unathorized again.
            client.GetMessages(new MessageFilter(), out result);
            Assert.Equal(ErrorCode.ReceiveInactive, result.Error);
        }
    }
}
