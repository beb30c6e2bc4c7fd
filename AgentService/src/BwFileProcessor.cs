/*
 * Handles file-side tasks, choosing the work by the runtime type of the task argument. A periodic
 * Output check scans the outgoing folder of each node with sending and file system enabled, turns
 * every XML envelope into a saved send request and moves the envelope to the sending folder, or to
 * the error folder with an error note. Messages2Delete removes message folders per id, and
 * Messages2Rules runs message rules again for messages loaded from the database by id. Periodic
 * jobs of other check types only log a warning and return the default result; any other argument
 * gives an error result.
 */
using AgentCore;
using System;
using System.Linq;

namespace AgentService
{
    public class BwFileProcessor : BwBase
    {
        public BwFileProcessor(MainThread mainThread, string workerName, int periodSeconds) 
            : base(mainThread, BwType.FileProcessor, workerName, periodSeconds)
        {
        }

        /// <summary>
        /// The returned result is what BwBase.DoWork passes to task.Processed.
        /// </summary>
        protected override Result WorkerTask(RctTask task2do)
        {
            var result = new Result();
            switch (task2do.Argument)
            {
                // Only Output checks are handled; other check types log a warning and return the
                // new Result unchanged.
                case PereodicJob job:
                    if (job.Type == CheckType.Output)
                        CheckOutputFiles(job.Param, out result);
                    else
                        LogWarn($"Не поддерживается тип задачи {job.Type}");
                    break;
                case Messages2Delete messages2Delete:
                    DeleteMessageFiles(task2do.NodeId, messages2Delete, out result);
                    break;
                case Messages2Rules messages2Rules:
                {
                    var node = AgentService.GetNode(task2do.NodeId);
                    if (node == null)
                        result = new Result
                        { Error = ErrorCode.Error, Message = "Ошибка обработки сообщений", MessageEx = $"Не найдена конфигурация '{task2do.NodeId}'" };
                    else
                    {
                        // Messages are loaded by the database ids in MsgDbIds; a load error or an
                        // empty list returns without loading rules or logging a summary.
                        var msgs = DbWorker.GetMessagesList(new MessagesSqlFilter {MsgIds=messages2Rules.MsgDbIds }, true, out result);
                        if (result.IsOk && msgs.Count > 0)
                        {
                            var suitables = 0;
                            var saved = 0;
                            // rules is loaded only when there are messages to process; a
                            // rule-loading error ends the task with that error.
                            var rules = DbWorker.GetMsgRules(node.NodeId, ref result, true);
                            if (!result.IsOk) break;
                            foreach (var msg in msgs)
                            {
                                // Links each message to the request that raised this event before
                                // its rules run.
                                msg.RequestId = task2do.Resquest4Event;
                                suitables += BwReceiver.ProcessRulesForMessage(this, msg, rules, out var isSaved, out _, out result);
                                // The first message whose rule processing fails stops the loop;
                                // the summary is still logged and saved as an event, and the
                                // failed result is returned.
                                if (!result.IsOk) break;
                                if (isSaved) saved++;
                            }
                            var logMsg = $"Цикл повторной обработки сообщений: найдено={msgs.Count}, " +
                                         $"подходит для правил={suitables}, сохранено={saved}";
                            LogInfo(logMsg);
                            // The summary is also stored as an info event on the node; the outcome
                            // of that save is discarded.
                            DbWorker.SaveEvent(node.NodeId, logMsg, EventType.Info, null, null, task2do.Resquest4Event, out var _);
                        }
                    }

                    break;
                }
                default:
                    result.Set(ErrorCode.Error, $"Ошибка: неверный аргумент");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Ids are separated by semicolons, e.g. "12;15" deletes two message folders from each
        /// chosen place: the inbox folder when Inbox is set, and both the sent and error folders
        /// when Outbox is set. An exception stops at the current id, leaving later ids untouched,
        /// and becomes an error result.
        /// </summary>
        private static void DeleteMessageFiles(string nodeId, Messages2Delete messages2Delete, out Result result)
        {
            result = new Result();
            Node node = AgentService.GetNode(nodeId);
            if (node == null)
                result = new Result { Error = ErrorCode.Error, Message = "Ошибка удаления файлов сообщений", MessageEx = $"Не найдена конфигурация '{nodeId}'" };
            else
            {
                try
                {
                    var msgIds = messages2Delete.MsgIds.Split(';');
                    foreach (var msgId in msgIds)
                    {
                        if (messages2Delete.Inbox)
                            AgentCore.FileUtils.DeleteMessageFolder(node.InFolder, msgId);
                        if (messages2Delete.Outbox)
                        {
                            FileUtils.DeleteMessageFolder(node.SentFolder, msgId);
                            FileUtils.DeleteMessageFolder(node.ErrorFolder, msgId);
                        }
                    }
                }
                catch (Exception e)
                {
                    result.Set(ErrorCode.Error, e.Message);
                }
            }
        }

        /// <summary>
        /// Counts processed nodes and created requests over nodes with sending and the file system
        /// enabled; the loop stops after the first node that returns a failed result, and the
        /// logged totals then cover only the nodes seen.
        /// </summary>
        private void CheckOutputFiles(string checkExtra, out Result result)
        {
            result = new Result();

            var counter = 0;
            var counter2Do = 0;
            foreach (var node in AgentService.Nodes.Where(n => n.IsSendActive && n.IsFsEnabled))
            {
                counter++;
                counter2Do += CheckOutputFiles(node, checkExtra, out result);
                if (!result.IsOk) break;
            }
            LogInfo($"Поиск исходящих сообщений: обработано конфиг.: {counter}, " +
                    $"создано заданий: {counter2Do}");
        }

        /// <summary>
        /// Returns the number of send requests created for one node. A missing outgoing folder is
        /// created and 0 returned, as a new folder holds no files. Each *.xml file is handled on
        /// its own: a failure on one file moves it to the error folder and the scan goes on with
        /// the next.
        /// </summary>
        private int CheckOutputFiles(Node node, string checkExtra, out Result result)
        {
            result = new Result();
            var counterAll = 0;
            var counter2Do = 0;
            if (!node.IsSendActive)
            {
                LogInfo("Отправка сообщений не активна, пропускаем проверку наличия файлов на отправку.");
                return counter2Do;
            }
            if (!System.IO.Directory.Exists(node.OutFolder))
            {
                System.IO.Directory.CreateDirectory(node.OutFolder);
                LogInfo($"Создана папка '{node.OutFolder}', исходящих сообщений нет");
                return counter2Do;
            }

            LogInfo($"Поиск новых исходящих сообщений в папке '{node.OutFolder}'");
            foreach (var reqFile in new System.IO.DirectoryInfo(node.OutFolder).GetFiles("*.xml"))
            {
                counterAll++;
                try
                {
                    using (System.IO.FileStream fs = reqFile.OpenRead())
                    {
                        var request = XmlSerializible<Message2Send>.Deserialize(fs);
                        // The stream is closed before the file is moved below.
                        fs.Close();
                        if (request == null)
                            throw new RctException(ErrorCode.Error,$"Неверный формат файла-конверта для отправки сообщения '{reqFile.Name}'");
                        // Envelopes without a local GUID get a new one, which also names the file
                        // in the sending folder.
                        if (string.IsNullOrEmpty(request.LocalGuid)) request.LocalGuid = Guid.NewGuid().ToString();
                        request.EnvelopeFileName = reqFile.Name;
                        // The envelope is moved before the request is saved; if the save then
                        // fails, it is moved back, so the catch finds it at its old path.
                        if (!FileUtils.MoveFileToFolder(reqFile.FullName, node.SendingFolder, request.LocalGuid,
                                out request.EnvelopePath, out _))
                            throw new RctException(ErrorCode.Error, $"Ошибка перемещения в папку отправки файла-конверта сообщения '{reqFile.Name}'");
                        // The request is saved with state Saved and the deserialized envelope as
                        // its parameter.
                        DbWorker.SaveRequest(new Request
                        {
                            State = RequestState.Saved,
                            Type = RequestType.Send,
                            NodeId = node.NodeId,
                            Param = request
                        }, out result);
                        if (!result.IsOk)
                        {
                            FileUtils.MoveFileToFolder(request.EnvelopePath, reqFile.DirectoryName, reqFile.Name, out _, out _);
                            throw new RctException(result.Error,$"Ошибка создания задания на отправку: {result.GetMessages()}");
                        }
                        LogInfo($"Создано задание на отправку: {request}");
                        counter2Do++;
                     }
                }
                catch (Exception e)
                {
                    // An RctException is logged through its own ToString; other exceptions keep
                    // only their message.
                    var strError = e is RctException exception ? exception.ToString() : e.Message;
                    LogError(false, strError);
                    MoveFileToError(node, reqFile, strError);
                }
            }

            LogInfo($"поиск исходящих сообщений для {node.NodeId}: найдено {counterAll}, " +
                    $"создано заданий {counter2Do}");
            return counter2Do;
        }

        /// <summary>
        /// Writes the error text to a note named after the file plus ".error" in the node's error
        /// folder, e.g. out.xml gives out.xml.error, then moves the file there. Failures are only
        /// logged, so a file may stay in the outgoing folder and be read again by the next scan.
        /// </summary>
        private void MoveFileToError(Node node, System.IO.FileInfo reqFile, string errorInfo)
        {
            try
            {
                FileUtils.WriteFile(System.IO.Path.Combine(node.ErrorFolder, reqFile.Name + ".error"), errorInfo);
                FileUtils.MoveFileToFolder(reqFile.FullName, node.ErrorFolder, null, out _, out _);
            }
            catch (Exception e)
            {
                LogError(false,
                    $"Ошибка переноса файла '{reqFile.Name}' в '{node.ErrorFolder}'",
                    e);
            }
        }
    }
}
