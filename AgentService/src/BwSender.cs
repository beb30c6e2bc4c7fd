/*
 * Runs the sender worker's tasks for a node: sending a prepared message to the portal, or deleting
 * portal messages in a date range. Sending keeps its progress on the Message2Send across retries,
 * including DataSent, AttemptCount and ErrorInfo, so a repeat call does not send or move files
 * twice. After a successful send, the message's files go to the node's sent folder and the portal
 * message is saved. A one-off Receiver task may also be queued to check its receipts. A validation
 * error or the task's last execution moves the files to the error folder instead.
 */
using System;
using System.IO;
using System.Linq;
using AgentCore;
using AgentHttpClient;

namespace AgentService
{
    public class BwSender : BwBase
    {
        public BwSender(MainThread mainThread, string workerName, int periodSeconds)
            : base(mainThread, BwType.Sender, workerName, periodSeconds)
        { }

        /// <summary>
        /// Dispatch is by argument type; an unknown node or argument gives an UnknownException
        /// result.
        /// </summary>
        protected override Result WorkerTask(RctTask task2do)
        {
            var node = AgentService.GetNode(task2do.NodeId);
            Result result;
            if (node == null)
            {
                result = new Result
                {
                    Error = ErrorCode.UnknownException,
                    Message = "Ошибка отправки сообщения",
                    MessageEx = "Не найдена конфигурация '" + task2do.NodeId + "'"
                };
            } else if (task2do.Argument is Message2Send message2Send)
            {
                SendMessage(node, message2Send, task2do, out result);
            } else if (task2do.Argument is Messages2Delete m2d)
            {
                DeleteMessages(node, m2d, task2do, out result);
            }
            else
            {
                result = new Result
                {
                    Error = ErrorCode.UnknownException,
                    Message = "Ошибка отправки сообщения",
                    MessageEx = "Неверный аргумент"
                };
            }

            return result;
        }

        /// <summary>
        /// Fetches portal messages in the given date range and deletes those created before DateTo.
        /// The filter's type is set only when exactly one of Inbox and Outbox is true; otherwise it
        /// stays unset. The first failed delete stops the loop, but the summary is still logged.
        /// </summary>
        private void DeleteMessages(Node node, Messages2Delete m2d, RctTask task2do, out Result result)
        {
            result = new Result();
            var filter = new MessageFilter()
            {
                MinDateTime = m2d.DateFrom,
                MaxDateTime = m2d.DateTo
            };
            if (m2d.Inbox != m2d.Outbox)
            {
                filter.Type = m2d.Inbox ? MessageType.Inbox : MessageType.Outbox;
            }

            // A missing DateTo means no upper limit for the creation-date check below.
            var dateTo = (m2d.DateTo ?? DateTime.MaxValue).ToUniversalTime();
            var messages = node.Portal.GetMessages(filter, out result);
            if (!result.IsOk)
            {
                return;
            }

            int countDeleted = 0;
            foreach (var message in messages)
            {
                // Strict comparison: a message created exactly at DateTo is kept.
                if (message.CreationDate < dateTo) { 
                    // Adds whatever count the portal reports for each delete call.
                    countDeleted += node.Portal.DeleteMessage(message.Id, out result);
                    if (!result.IsOk)
                    {
                        break;
                    }
                }
            }

            var logMessage = $"Удаление сообщений с Portal5 для конфигурации {node}: найдено {messages.Length}, удалено {countDeleted}";
            LogInfo(logMessage);
            DbWorker.SaveEvent(node.NodeId, logMessage, EventType.System, null, null, task2do.Resquest4Event, out var _);
        }

        private void SendMessage(Node node, Message2Send message2Send, RctTask task2do, out Result result)
        {
            result = new Result();
            // On a retry after the data was sent, the files were already moved.
            var filesMoved = message2Send.DataSent;
            
            // Validation runs on every attempt. A failure skips sending and goes to the error
            // branch with that result.
            message2Send.CheckMessageBeforeSend(ref result);

            if (result.IsOk && !message2Send.DataSent)
            {
                // Preparation runs only before the first attempt.
                if (message2Send.AttemptCount == 0)
                {
                    PrerpareForSend(message2Send, out result);
                }

                if (result.IsOk)
                {
                    message2Send.message = node.Portal.SendMessage(message2Send, out result);

                    // AttemptCount grows for each real send call, successful or not. DataSent
                    // turns true only on success.
                    message2Send.DataSent = result.IsOk;
                    message2Send.TimeSent = DateTime.Now;
                    message2Send.AttemptCount++;
                }
            }

            if (message2Send.DataSent)
            {
                message2Send.message.NodeId = node.NodeId;
                message2Send.message.LocalGuid = message2Send.LocalGuid;
                message2Send.message.RequestId = task2do.Resquest4Event;
                task2do.MsgGuid = message2Send.message.Id;
                var message = $"отправлено сообщение {message2Send}";
                LogInfo(message);
                DbWorker.SaveEvent(node.NodeId, message, EventType.System, 
                    message2Send.message.Id, null, task2do.Resquest4Event, out _);

                // Files are moved only on the call that did the send, never on a retry that finds
                // DataSent already set.
                if (!filesMoved)
                {
                    SendOk(message2Send, node, out var ok);
                    if (!ok.IsOk)
                    {
                        LogError(false, ok.GetMessages());
                    }
                }

                // A failed database save leaves DataSent true, so a later call skips sending and
                // comes straight back here.
                DbWorker.SaveMessage(message2Send.message, ref result);
                message2Send.DataSaved = result.IsOk;

                // No separate check task is queued when the node config has ReceiveOutBox set.
                if (node.Config.ReceiveOutBox)
                {
                    return;
                }

                LogInfo($"добавляем разовую задачу на проверку отправленного сообщения { message2Send.message.Id }");
                var msgFilter = new MessageFilter
                {
                    MessageId = message2Send.message.Id,
                    CheckReceipt = true
                };

                // The filter targets one message id with CheckReceipt set, so BwReceiver runs its
                // receipt-check branch for it.
                AddTask2Main(new RctTask(BwType.Receiver, node.NodeId, node.ReceivePeriodSeconds, msgFilter), false);
            }
            else
            {
                var message = $"попытка отправки {message2Send.AttemptCount}:{result.GetMessages()}";
                // ErrorInfo gathers one line per failed attempt and ends up in the .error file.
                message2Send.ErrorInfo += message + "\n";
                var akEvent = $"ошибка отправки сообщения {message2Send}: {message}";
                DbWorker.SaveEvent(node.NodeId, akEvent, EventType.Error, message2Send.LocalGuid, null, task2do.Resquest4Event, out _);
                LogError(false, akEvent);

                // Other errors leave the files in place for another attempt.
                if (ErrorCode.Validation.Equals(result.Error) || task2do.LastExecution)
                {
                    SendError(message2Send, node, out var error);
                    if (!error.IsOk)
                    {
                        LogError(false, error.GetMessages());
                    }
                }
            }
        }

        /// <summary>
        /// Creates a folder under the node's error folder named after LocalGuid. It writes a .error
        /// text file with the message and its errors, then moves the files there. Exceptions become
        /// an error result.
        /// </summary>
        private void SendError(Message2Send message2Send, Node node, out Result result)
        {
            result = new Result();

            var folder = FileUtils.CreateMessageFolder(
                node.ErrorFolder, message2Send.LocalGuid, false);

            try
            {
                // Named after the envelope file when there is one, otherwise after LocalGuid.
                FileUtils.WriteFile(Path.Combine(folder, (message2Send.EnvelopeFileName ?? message2Send.LocalGuid) + ".error"),
                    $"{message2Send}\n{message2Send.ErrorInfo}");
                MoveFilesAfterSend(message2Send, folder);
            }
            catch (Exception exp)
            {
                LogError(false, "Ошибка переноса файлов после неудачной отправки", exp);
                result.Set(ErrorCode.UnknownException, "Ошибка переноса файлов после неудачной отправки",
                    exp.Message);
            }
        }

        /// <summary>
        /// Moves the sent message's files into a folder under the node's sent folder named after
        /// the portal message id. Exceptions become an error result.
        /// </summary>
        private void SendOk(Message2Send message2Send, Node node, out Result result)
        {
            result = new Result();

            var folder = FileUtils.CreateMessageFolder(
                node.SentFolder, message2Send.message.Id, true);

            try
            {
                MoveFilesAfterSend(message2Send, folder);
            }
            catch (Exception exp)
            {
                LogError(false, "Ошибка переноса файлов после успешной отправки", exp);
                result.Set(ErrorCode.UnknownException, "Ошибка переноса файлов после успешной отправки", exp.Message);
            }
        }

        /// <summary>
        /// Moves the envelope file if it still exists; otherwise the Message2Send itself is written
        /// as envelope_{LocalGuid}.xml. The portal message, when present, is written as {Id}.xml.
        /// Each data file is then moved, and a failed move is logged without stopping the rest.
        /// </summary>
        private void MoveFilesAfterSend(Message2Send message2Send, string messageFolder)
        {
            if (message2Send.HasEnvelopeFile && File.Exists(message2Send.EnvelopePath))
            {
                string msgFilePath = Path.Combine(messageFolder, message2Send.EnvelopeFileName);
                File.Move(message2Send.EnvelopePath, msgFilePath);
            }
            else
            {
                FileUtils.WriteObjectFileXml(
                    Path.Combine(messageFolder, $"envelope_{message2Send.LocalGuid}.xml"),
                    message2Send, typeof(Message2Send));
            }

            // save message structure
            if (message2Send.message != null)
            {
                FileUtils.WriteObjectFileXml(
                    Path.Combine(messageFolder, message2Send.message.Id + ".xml"),
                    message2Send.message, typeof(Message));
            }

            int filesMovedCount = 0;
            foreach (string filePath in message2Send.FilePaths)
            {
                if (FileUtils.MoveFileToFolder(filePath, messageFolder, null, out string newPath, out string moveFileName))
                {
                    filesMovedCount++;
                    // A moved file's new path is recorded on the portal message's file entry with
                    // the same name, ignoring case.
                    var file = message2Send.message?.Files.FirstOrDefault(f => 
                        f.Name.Equals(moveFileName, StringComparison.OrdinalIgnoreCase));
                    if (file != null)
                    {
                        file.NameFull = newPath;
                    }
                    LogInfo(string.Concat("Файл '", filePath, "' перенесен в '", newPath, "'"));
                }
                else
                {
                    LogError(false, string.Concat("Ошибка переноса файла '", filePath, "'"));
                }
            }

            if (message2Send.message != null)
            {
                // Counts only the files that were actually moved.
                message2Send.message.FilesLoaded = filesMovedCount;
            }
        }

        /// <summary>
        /// Assigns a fresh LocalGuid when none is set, and clears EnvelopePath when that file no
        /// longer exists. This preparation always succeeds.
        /// </summary>
        private static void PrerpareForSend(Message2Send message2Send, out Result result)
        {
            result = new Result();

            if (string.IsNullOrEmpty(message2Send.LocalGuid))
            {
                message2Send.LocalGuid = Guid.NewGuid().ToString();
            }

            if (message2Send.HasEnvelopeFile && !File.Exists(message2Send.EnvelopePath))
            {
                message2Send.EnvelopePath = null;
            }
        }
    }
}
