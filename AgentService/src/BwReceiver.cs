/*
 * Runs the receiver worker's tasks for a node: fetching portal messages through a filter,
 * refreshing quota data and syncing configured dictionaries into the database. WorkerTask picks
 * the handler from the task argument's type. ProcessMessageFilter stores each fetched message and
 * applies message rules to incoming ones through ProcessRulesForMessage. It also saves receipts
 * and receipt files for outgoing ones and queues Loader tasks on the main thread. The cached rule
 * list and the node's last receive time carry state from one cycle to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentCore;
using AgentHttpClient;

namespace AgentService
{
    public class BwReceiver : BwBase
    {
        /// <summary>
        /// Kept between calls on this worker instance; null until the first message-filter task
        /// loads it.
        /// </summary>
        List<MessageRule> rules;

        public BwReceiver(MainThread mainThread, string workerName, int periodSeconds)
            : base(mainThread, BwType.Receiver, workerName, periodSeconds)
        { }

        /// <summary>
        /// Dispatch is by argument type, checked in order: a MessageFilter, then a PereodicJob of
        /// type Quota, then one of type Dictionary. A PereodicJob of any other type, or any other
        /// argument, yields an UnknownException result rather than an exception.
        /// </summary>
        protected override Result WorkerTask(RctTask task2do)
        {
            Result result;

            Node node = AgentService.GetNode(task2do.NodeId);
            // An unknown node id ends the task with an error result; no handler runs.
            if (node == null)
            {
                result = new Result
                {
                    Error = ErrorCode.UnknownException,
                    Message = "Ошибка запроса сообщений",
                    MessageEx = "Не найдена конфигурация '" + task2do.NodeId + "'"
                };
            } else if (task2do.Argument is MessageFilter filter) {
                ProcessMessageFilter(node, filter, task2do, out result);
            } else if (task2do.Argument is PereodicJob quotaJob && CheckType.Quota.Equals(quotaJob.Type)) {
                GetQuotaInfo(node, out result);
            } else if (task2do.Argument is PereodicJob dictionaryJob && CheckType.Dictionary.Equals(dictionaryJob.Type)) {
                GetDictionariesInfo(node, task2do, out result);
            } else {
                result = new Result
                {
                    Error = ErrorCode.UnknownException,
                    Message = "Запроса данных с Portal5",
                    MessageEx = string.Format("Неверный аргумент {0}", task2do)
                };
            }
            return result;
        }

        /// <summary>
        /// Reads quota data from the node's portal and stores it under the node id. If the read
        /// fails, nothing is written and result keeps the portal error.
        /// </summary>
        static void GetQuotaInfo(Node node, out Result result)
        {
            var quotaInfo = node.Portal.GetQuota(out result);
            if (!result.IsOk)
            {
                return;
            }

            DbWorker.UpdateQuotaInfo(node.NodeId, quotaInfo, ref result);
        }

        /// <summary>
        /// Syncs the dictionaries the portal lists, limited to those named in the node's config. A
        /// dictionary is downloaded only when the local copy is missing or older than the portal's
        /// date. Any download or save failure returns at once, so no summary event is written for
        /// that run.
        /// </summary>
        void GetDictionariesInfo(Node node, RctTask task2do, out Result result)
        {
            int updatedCount = 0;
            int dictionariesInListCount = 0;

            var dictionariesList = node.Portal.GetDictionariesList(out result);
            if (!result.IsOk)
            {
                return;
            }

            foreach (var dict in dictionariesList)
            {
                // The config list is matched against the dictionary's Text, ignoring case. Only
                // these dictionaries count toward dictionariesInListCount.
                if (Utils.ContainsIgnoreCase(node.Config.DictonariesList, dict.Text))
                {
                    dictionariesInListCount++;

                    var dictInfo = DbWorker.GetDictionaryInfo(node.NodeId, dict.Id, ref result);
                    // The stored copy is current when its date is equal to or later than the
                    // portal's date. For example, a stored date equal to the portal date skips the
                    // download.
                    if (dictInfo != null && dictInfo.Date >= dict.Date)
                    {
                        continue;
                    }

                    node.Portal.GetDictionary(dict, out result);
                    if (!result.IsOk)
                    {
                        return;
                    }

                    DbWorker.UpdateDictionary(node.NodeId, dict, ref result);
                    if (!result.IsOk)
                    {
                        return;
                    }

                    updatedCount++;
                }
            }

            // Written only when every listed dictionary was handled. Total is every dictionary on
            // the portal, not just the configured ones.
            var logMessage = $"Проверка актуальности справочников ({node.NodeId}:{node.Config.DictonariesList}), "
                + $"Всего доступно на портале: {dictionariesList.Length}, "
                + $"из них в списке: {dictionariesInListCount}, "
                + $"обновлено {updatedCount}";
            LogInfo(logMessage);
            DbWorker.SaveEvent(node.NodeId, logMessage, EventType.System, null, null, task2do.Resquest4Event, out var _);
        }

        /// <summary>
        /// One receive cycle. Load rules, fetch messages, process each one, then advance the
        /// receive time only if all succeeded, and finally write a summary event. Any failing step
        /// breaks the loop and leaves its error in result.
        /// </summary>
        void ProcessMessageFilter(Node node, MessageFilter messageFilter, RctTask task2do, out Result result)
        {
            result = new Result();
            int matchedRules = 0;
            int savedMessages = 0;
            int totalSavedReceipts = 0;
            int msgCountReceiptChecked = 0;

            try
            {
                if (messageFilter.IsFilterable || rules == null)
                {
                    // Rules are reloaded for filterable requests and on the first request of this
                    // worker; otherwise the list from an earlier run on this worker is reused.
                    rules = DbWorker.GetMsgRules(node.NodeId, ref result, true);
                }

                // A failed rule load returns before anything is fetched, so the receive time stays
                // put.
                if (!result.IsOk)
                {
                    return;
                }

                // The filter keeps the start of its own last successful run (a node's periodic
                // filter starts from the node's stored receive time), so the portal returns only
                // messages newer than that filter's previous cycle.
                var recvStarted = DateTime.Now;
                var messages = node.Portal.GetMessages(messageFilter, out result);

                // A fetch failure is logged and saved as an event; no messages are touched and no
                // summary is written.
                if (!result.IsOk)
                {
                    var msg = $"цикл получения сообщений ({ node.NodeId }:{ messageFilter }), ошибка: { result }";
                    LogError(false, msg);
                    DbWorker.SaveEvent(node.NodeId, msg, EventType.System, null, null, task2do.Resquest4Event, out _);
                    return;
                }

                foreach (var message in messages)
                {
                    bool saved = false;
                    bool loading = false;

                    // Per-message fields are set before the database lookup so the stored record
                    // carries this node and request.
                    message.SetCheckReciptDefault(node.Config.ReceiptCheckDepthHours);
                    message.RequestId = task2do.Resquest4Event;
                    message.NodeId = node.NodeId;
                    // The stored state is read before the IsNew and RuleId checks below. A lookup
                    // failure stops the whole loop.
                    DbWorker.GetMessageDbInfo(message, ref result);
                    if (!result.IsOk)
                    {
                        break;
                    }

                    LogInfo($"обработка { (message.IsNew ? "нового" : "старого") } сообщения { message.TaskIdStr }");
                    if (message.IsInbox)
                    {
                        // Rules run on an incoming message only if the filter asks to repeat them
                        // or the message has no rule yet. If no rule saved it, the message is
                        // saved here, so every message that reaches this point ends up stored.
                        if (messageFilter.RepeatRules || !message.RuleId.HasValue)
                        {
                            LogInfo($"проверка правил для сообщения { message.TaskIdStr }");
                            matchedRules += ProcessRulesForMessage(
                                this, message, rules, out saved, out loading, out result);
                            if (!result.IsOk)
                            {
                                break;
                            }

                            if (!saved)
                            {
                                DbWorker.SaveMessage(message, ref result);
                                if (!result.IsOk)
                                {
                                    break;
                                }

                                saved = true;
                            }
                        }
                    }

                    // Outgoing messages reach here unsaved, because saved is only set in the inbox
                    // branch. A new one is inserted whole, so all its receipts count as new; an
                    // old one gets only its newly arrived receipts added.
                    if (!message.IsInbox && messageFilter.CheckReceipt)
                    {
                        msgCountReceiptChecked++;
                        LogInfo($"проверка статусов сообщения { message.TaskIdStr }");
                        int newReceiptsSaved = 0;

                        if (!saved)
                        {
                            if (message.IsNew)
                            {
                                DbWorker.SaveMessage(message, ref result);
                                if (!result.IsOk)
                                {
                                    break;
                                }

                                newReceiptsSaved = message.Receipts.Length;
                                LogInfo($"сохранено сообщение { message.TaskIdStr }, статусов: { newReceiptsSaved }");
                            }
                            else
                            {
                                newReceiptsSaved = DbWorker.SaveMessageReceipt(message, false, ref result);
                                if (!result.IsOk)
                                {
                                    break;
                                }

                                LogInfo($"сохранено { newReceiptsSaved } статусов сообщения { message.TaskIdStr }");
                            }

                            saved = true;
                            totalSavedReceipts += newReceiptsSaved;
                        }

                        // Receipt files are downloaded when this pass saved receipts, or when
                        // stored receipts still lack files. The second check runs only if
                        // newReceiptsSaved is 0; for example, 3 new receipts go straight to the
                        // download.
                        if (newReceiptsSaved > 0 || DbWorker.CheckMessageReceiptFiles(message, ref result))
                        {
                            LogInfo($"обнаружены не сохраненные файлы статусов сообщения { message.TaskIdStr }");
                            // Files land in the node's sent folder, and their locations are then
                            // written back to the database.
                            node.Portal.LoadMessageReceiptsData(message, node.SentFolder, out result);
                            if (!result.IsOk)
                            {
                                break;
                            }

                            DbWorker.UpdateMessageReceiptFiles(message, ref result);
                            if (!result.IsOk)
                            {
                                break;
                            }

                            LogInfo($"сохранены файлы статусов сообщения { message.TaskIdStr }");
                        }

                        string loggedMessage = string.Empty;
                        // Once the message is past the receipt-check depth, the check of this one
                        // message stops repeating; otherwise a one-off task is turned into a
                        // periodic one. A node's periodic receive keeps its period.
                        if (messageFilter.IsSingleMessage && !message.NeedCheckReceipt(node.Config.ReceiptCheckDepthHours))
                        {
                            task2do.SetNoPeriod();
                            loggedMessage = $"прекращена проверка статуса для сообщения { message.TaskIdStr }";
                        }
                        else
                        {
                            if (!task2do.IsPeriodic)
                            {
                                // With a 60-second receive period, the expected time passed is
                                // 300.
                                task2do.SetExpectedTime(node.ReceivePeriodSeconds * 5); // разовая задача -- сохраняется, если не выполнится в течение 5 периодов, значит, ее уже нет и можно запускать
                                task2do.SetPeriodMinutes(node.Config.ReceivePeriodMinutes);
                                loggedMessage = $"начата периодическая проверка статуса для сообщения { message.TaskIdStr }";
                            }
                        }

                        if (!string.IsNullOrEmpty(loggedMessage))
                        {
                            LogInfo(loggedMessage);
                            DbWorker.SaveEvent(node.NodeId, loggedMessage, EventType.System, message.Id, null, task2do.Resquest4Event, out _);
                        }
                    }

                    // Forced loading applies only when no rule already scheduled a load. An
                    // unsaved message is first stored as not new.
                    if (messageFilter.ForceLoad && !loading)
                    {
                        if (!saved)
                        {
                            message.IsNewFlag = false;
                            DbWorker.SaveMessage(message, ref result);
                            if (!result.IsOk)
                            {
                                break;
                            }

                            saved = true;
                        }

                        // For a single-message request, the request id moves from this task to the
                        // Loader task. Otherwise the loader gets -1.
                        int loadRequestId = -1;
                        if (messageFilter.IsSingleMessage)
                        {
                            loadRequestId = task2do.RequestId;
                            task2do.RequestId = -1;
                        }

                        var message2Load = new Message2Load(message, node);
                        // The load runs on a separate Loader worker through the main thread; this
                        // cycle does not wait for it.
                        AddTask2Main(new RctTask(BwType.Loader, node.NodeId, message2Load, loadRequestId), false);
                        var info = $"назначена загрузка сообщения { message.Id }";
                        LogInfo(info);
                        DbWorker.SaveEvent(node.NodeId, info, EventType.System, message.Id, message.RuleId, task2do.Resquest4Event, out _);
                    }

                    // Counts every message stored by any branch above, once per message.
                    if (saved)
                    {
                        savedMessages++;
                    }
                }

                // The receive time is advanced to the start of the fetch only after every message
                // was processed, so a failed cycle and messages that arrived during the fetch are
                // fetched again next cycle.
                if (result.IsOk)
                {
                    node.Config.LastRecvTime = recvStarted;
                    messageFilter.LastRecvDateTime = recvStarted;
                    // The persistence result is discarded, so a failed save doesn't fail the
                    // cycle.
                    DbWorker.SaveLastRecvTime(node.Config, out _);
                }

                // Written even after a break, so the counts show how far the cycle got.
                var infoMsg = $"цикл получения сообщений ({node.NodeId}:{messageFilter}), "
                    + $"получено {messages.Length}, "
                    + $"подходит для правил {matchedRules}, "
                    + $"сохранено {savedMessages}, "
                    + $"проверено статусов {msgCountReceiptChecked}, "
                    + $"сохранено статусов {totalSavedReceipts}";
                LogInfo(infoMsg);
                DbWorker.SaveEvent(node.NodeId, infoMsg, EventType.System, null, null, task2do.Resquest4Event, out _);
            }
            catch (Exception exp)
            {
                // Any exception ends the cycle with an event and an error result.
                var msg = $"цикл получения сообщений ихз Portal5: { exp.Message }";
                // The result is replaced here, so the caller sees the exception message instead of
                // any earlier result.
                result = new Result { Error = ErrorCode.UnknownException, Message = msg };
                LogError(false, msg, exp);
                DbWorker.SaveEvent(node.NodeId, msg, EventType.System, null, null, task2do.Resquest4Event, out _);
            }
        }

        /// <summary>
        /// Applies rules in ascending Priority and acts on every fitting one. A rule with a load
        /// action sets the message's RuleId, saves it and queues a Loader task; a rule with no
        /// supported action is logged as an error event. The return value is 1 if any rule fit and
        /// 0 otherwise, not a count. A failed save stops the loop.
        /// </summary>
        public static int ProcessRulesForMessage(BwBase worker, Message message, IEnumerable<MessageRule> rules,
            out bool messageSaved, out bool messageLoadScheduled, out Result result)
        {
            int matchedRules = 0;
            result = new Result();
            messageSaved = false;
            messageLoadScheduled = false;

            Node node = AgentService.GetNode(message.NodeId);
            if (node == null)
            {
                result = new Result
                {
                    Error = ErrorCode.UnknownException,
                    Message = "Ошибка применеия правил к сообщению " + message.TaskIdStr,
                    MessageEx = "Не найдена конфигурация '" + message.NodeId + "'"
                };
                return matchedRules;
            }

            // OrderBy is stable, so rules with equal Priority keep their list order.
            foreach (var rule in rules.OrderBy(r => r.Priority))
            {
                if (!rule.Fits(message))
                {
                    continue;
                }

                // Set to 1 rather than incremented, so callers count messages matched, not rules.
                matchedRules = 1;
                // A null here is handled below as an action this code does not support, unless the
                // rule is a search rule.
                Message2Load message2Load = Message2Load.CheckLoadAction(rule, message, node);
                string akEvent;
                Result eventResult;
                // A search rule always results in a load, using the F-search kind. A missing load
                // descriptor is created with that kind, and one of plain search kind is switched
                // to it.
                if (rule.Kind == OBVORIOMessageKinds.Searching.GetSearchKind())
                {
                    if (message2Load == null)
                    {
                        message2Load = new Message2Load(message, node, OBVORIOMessageKinds.Searching.GetFSearchKind());
                    }
                    else if (message2Load.MessageKind == OBVORIOMessageKinds.Searching.GetSearchKind())
                    {
                        message2Load.MessageKind = OBVORIOMessageKinds.Searching.GetFSearchKind();
                    }
                }

                if (message2Load != null)
                {
                    // When several rules fit, each one saves again; the RuleId stored last comes
                    // from the fitting rule with the highest Priority value.
                    message.RuleId = rule.DbId;
                    message.IsNewFlag = false;
                    DbWorker.SaveMessage(message, ref result);
                    if (!result.IsOk)
                    {
                        break;
                    }

                    messageSaved = true;
                    worker.AddTask2Main(new RctTask(BwType.Loader, node.NodeId, message2Load), false);
                    messageLoadScheduled = true;
                    akEvent = $"сработало правило '{ rule.Name }' для сообщения { message.TaskIdStr }, назначена загрузка";
                    worker.LogInfo(akEvent);
                    DbWorker.SaveEvent(node.NodeId, akEvent, EventType.System, message.Id,
                        message.RuleId, message.RequestId, out eventResult);
                }
                else
                {
                    akEvent = $"сработало правило '{ rule.Name }' для сообщения { message.TaskIdStr }, действие не поддерживается";
                    worker.LogError(false, akEvent);
                    DbWorker.SaveEvent(node.NodeId, akEvent, EventType.Error, message.Id,
                        message.RuleId, message.RequestId, out eventResult);
                }

                // The link between message and rule is recorded for both outcomes. It reuses the
                // result of the event save.
                DbWorker.SaveMsgRuleEvent(message.DbId, rule.DbId, ref eventResult);
            }

            // A message stays flagged new only if it was new and no rule fit. For example, IsNew
            // true with one fitting rule gives false.
            message.IsNewFlag = message.IsNew && matchedRules == 0;

            return matchedRules;
        }
    }
}
