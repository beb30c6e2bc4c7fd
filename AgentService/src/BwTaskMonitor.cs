/*
 * Polls the database for requests in the state given by the task argument and turns each one into
 * work. Most request types are checked and passed to another background worker (sender, receiver
 * or file processor) as a new task, while portal settings, checkups and dictionary checks are
 * started from here. WorkerTask is the entry point and dispatches by request type to the Create
 * and Update helpers. Most helpers follow one pattern: look up the node configuration, check that
 * the relevant worker or portal calls are active, move the request to Processing, queue the task
 * and save an event. A bad parameter or a missing node marks the request Error through
 * SaveRequestWithError, and each helper reports back through a bool for the counts and an out
 * Result that the loop checks for errors.
 */
using System;
using System.Collections.Generic;
using AgentCore;

namespace AgentService
{
    /// <summary>
    /// Проверка запросов на закачку сообщений
    /// </summary>
    public class BwTaskMonitor : BwBase
    {
        /// <summary>
        /// Registers the worker with the base class under the TaskMonitor type and passes the
        /// period in seconds straight through.
        /// </summary>
        public BwTaskMonitor(MainThread mainThread, string workerName, int periodSeconds) : base(mainThread, BwType.TaskMonitor, workerName, periodSeconds)
        {
        }

        /// <summary>
        /// Handles one run. The task argument must be a RequestState, which is used to fetch the
        /// requests; any other argument returns a Fail result without touching the database. The
        /// returned result is the last processed request's result, the DB error that stopped the
        /// loop, or the GetRequests result when no request was found.
        /// </summary>
        protected override Result WorkerTask(RctTask task2do)
        {
            Result retRes;
            if (task2do.Argument is RequestState state)
            {
                AgentService.LogVersion();
                // If fetching fails, the run ends before any request is touched.
                var requestList = DbWorker.GetRequests(state, null, out retRes);
                if (!retRes.IsOk)
                    return retRes;
                int okCount = 0;
                int errCount = 0;
                int skipCount = 0;
                // These flags live for one run only, so each batch triggers the config reload, the
                // checkup update and the dictionary check at most once each, counting from the
                // first success.
                var isCheckupUpdated = false;
                var isConfigUpdated = false;
                var isCheckDictionaryProceeed = false;
                foreach (var request in requestList)
                {
                    int okCountTr = 0;
                    // Reset for each request. When a once-per-run flag skips UpdatePortalConfig,
                    // UpdateCheckup or DictionariesCheck, this fresh result is what
                    // SaveRequestState receives.
                    retRes = new Result();
                    LogInfo($"выполнение задания {request}");
                    switch (request.Type)
                    {
                        case RequestType.Send:
                            if (CreateSendTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.Load:
                            if (CreateLoadTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.Check:
                            if (CreateCheckTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.UpdateConfig:
                            // Portal settings are reloaded at most once per run. Later
                            // UpdateConfig requests in the same batch reuse the first success and
                            // are just marked Ok, without being moved to Processing first.
                            if (isConfigUpdated || UpdatePortalConfig(request, out retRes))
                            {
                                isConfigUpdated = true;
                                SaveRequestState(request, retRes);
                                okCountTr++;
                            }
                            break;
                        case RequestType.UpdateCheckup:
                            // Checkup updates follow the same once-per-run rule as UpdateConfig.
                            if (isCheckupUpdated || UpdateCheckup(request, out retRes))
                            {
                                isCheckupUpdated = true;
                                SaveRequestState(request, retRes);
                                okCountTr++;
                            }
                            break;
                        case RequestType.CheckStatus:
                            if (CreateCheckReceiptTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.DeleteFromService:
                            if (CreateDeleteMessageFilesTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.DeleteFromPortal:
                            if (CreateDeleteFromPortalTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.LogReceive:
                            if (CreateGetMessagesByPeriodTask(request, out retRes))
                                okCountTr++;
                            break;
                        case RequestType.CheckDictionaries:
                            // Same once-per-run rule. DictionariesCheck never moves the request to
                            // Processing, so any state change is left to SaveRequestState.
                            if (isCheckDictionaryProceeed || DictionariesCheck(request, out retRes))
                            {
                                isCheckDictionaryProceeed = true;
                                SaveRequestState(request, retRes);
                                okCountTr++;
                            }
                            break;
                        // These types can come back from the database but this worker does not
                        // handle them. They are only logged, counted as skipped, and their state
                        // is left unchanged.
                        case RequestType.GetRequest4Send:
                        case RequestType.HeartBeat:
                            LogInfo($"Не порддерживается тип задания {request}");
                            break;
                        default:
                            LogInfo($"Не порддерживается тип задания {request}");
                            break;
                    }
                    okCount += okCountTr;
                    // okCountTr is 0 or 1, so each request lands in exactly one of ok or skip, and
                    // a failed request also adds to errCount. Example: 5 requests with 3
                    // succeeding gives ok 3 and skip 2, whatever errCount ends at.
                    skipCount += 1 - okCountTr;
                    // retRes holds this request's result; a skip that only logged a warning leaves
                    // an OK result and adds no error.
                    if (!retRes.IsOk)
                    {
                        errCount++;
                        string msg = $"Ошибка выполнения задания {request}:{retRes}";
                        LogError(false, msg);
                        // The error is also stored as an event tied to the node, the message GUID
                        // and the request id; the outcome of this save is discarded.
                        DbWorker.SaveEvent(request.NodeId, msg, EventType.Error, request.GetMsgGuid(), null, request.DbId, out _);
                        // A database error ends the batch. The remaining requests are not
                        // processed in this run, but the summary below is still logged.
                        if (retRes.IsDbError)
                            break;
                    }
                    LogInfo($"Выполнено задание {request}:{retRes}");
                }
                LogInfo($"Проверка заданий, найдено {requestList.Count}, обработано успешно {okCount}, " +
                                $"пропущено {skipCount}, ошибок {errCount}");
            }
            else
                retRes = new Result { Error = ErrorCode.Fail, Message = "Ошибка обработки заданий", MessageEx = "Неверный аргумент" };

            return retRes;
        }

        /// <summary>
        /// Moves the request to Processing, then asks the main thread to update checkups for the
        /// node. The error text is built before SaveRequestWithError runs, so it quotes the update
        /// failure, while result is then replaced by the outcome of saving the request.
        /// </summary>
        private bool UpdateCheckup(Request request, out Result result)
        {
            if (!UpdateRequestState(request, RequestState.Processing, out result))
                return false;
            GetMainThread().UpdateCheckup(request.NodeId, out result);
            if (result.IsOk)
                return true;
            SaveRequestWithError(request, out result, $"Ошибка обновления запросов на прием: '{result}', задание: {request}");
            return false;
        }

        /// <summary>
        /// Follows the same flow as UpdateCheckup but reloads the node's portal settings, passing
        /// true to the main thread as given.
        /// </summary>
        private bool UpdatePortalConfig(Request request, out Result result)
        {
            if (!UpdateRequestState(request, RequestState.Processing, out result))
                return false;
            GetMainThread().UpdatePortalConfig(request.NodeId, true, out result);
            if (result.IsOk)
                return true;
            SaveRequestWithError(request, out result, $"Ошибка загрузки настроек портала: '{result}', задание: {request}");
            return false;
        }

        /// <summary>
        /// Queues an unscheduled dictionary check as a periodic job on the receiver worker. Unlike
        /// the other helpers it does not change the request state: a missing node marks the request
        /// Error, and paused portal calls only log and save a warning event.
        /// </summary>
        private bool DictionariesCheck(Request request, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!node.IsPortalCallsAllowed)
            {
                var msg = $"Вызовы к порталу временно приостановлены, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, null, null, request.DbId, out result);
                return false;
            }
            // The task is queued before the Info event is saved, so the returned result shows only
            // whether the event save worked, not whether the check runs.
            AddTask2Main(new RctTask(BwType.Receiver, request.NodeId, DateTime.Now, new PereodicJob(CheckType.Dictionary), request.DbId), false);
            DbWorker.SaveEvent(request.NodeId, $"{request.GetPrefix()} задание по внеплановой проверке справочников",
                EventType.Info, null, null, request.DbId, out result);
            return true;
        }

        /// <summary>
        /// Wraps the database state change. Any false return is reported as no waiting request
        /// found, both in the log and as a warning event. result keeps DbWorker's outcome, so if
        /// that is a DB error the loop stops.
        /// </summary>
        private bool UpdateRequestState(Request request, RequestState newState, out Result result)
        {
            if (DbWorker.UpdateRequestState(request, newState, out result))
                return true;
            var msg = $"Не найдено ожидающее задание: {request}";
            LogWarn(msg);
            DbWorker.SaveEvent(request.NodeId, msg,
                EventType.Warn, request.GetMsgGuid(), null, request.DbId, out _);
            return false;
        }

        /// <summary>
        /// Queues a send on the Sender worker. It needs both the global Sender worker and the
        /// node's send flag to be active; otherwise the request is left as is and only a warning
        /// event is saved.
        /// </summary>
        private bool CreateSendTask(Request request, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!IsActive(BwType.Sender) || !node.IsSendActive)
            {
                LogWarn($"Передача для '{node}' не активна, пропускаем задание: {request}");
                DbWorker.SaveEvent(node.NodeId, $"Передача для '{node}' не активна, отправка сообщения отложена",
                    EventType.Warn, null, null, request.DbId, out _);
                return false;
            }
            if (request.Param is Message2Send sendMsg)
            {
                // Only New and Processing requests are sent, so a request already in Processing
                // can be queued again. Any other state logs an error and returns false with the
                // request unchanged.
                switch (request.State)
                {
                    case RequestState.New:
                    case RequestState.Processing:
                        if (!UpdateRequestState(request, RequestState.Processing, out result))
                            return false;
                        DbWorker.SaveEvent(node.NodeId, $"{request.GetPrefix()} задание по отправке сообщения: {sendMsg}",
                            EventType.Info, null, null, request.DbId, out _);
                        break;
                    default:
                        LogError(false, $"CreateSendTask, некорректный статус задания: {request}");
                        return false;
                }
                // This is the only task queued with the second AddTask2Main argument set to true.
                AddTask2Main(new RctTask(BwType.Sender, request.NodeId, DateTime.Now, sendMsg, request.DbId), true);
            }
            else
            {
                // A Param that is not a Message2Send marks the request Error with the default
                // bad-parameter text.
                SaveRequestWithError(request, out result);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load requests need the Loader worker active and portal calls allowed, then go through
        /// CreateGetMessageTask with forceLoad set. That method looks up the node again and repeats
        /// the portal check.
        /// </summary>
        private bool CreateLoadTask(Request request, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!IsActive(BwType.Loader) || !node.IsPortalCallsAllowed)
            {
                string msg = $"Загрузка не активна, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, request.GetMsgGuid(), null, request.DbId, out result);
                return false;
            }
            return CreateGetMessageTask(request, true, out result);
        }

        /// <summary>
        /// Resolves the node configuration by NodeId. Every caller treats null as a missing
        /// configuration and marks the request Error.
        /// </summary>
        private static Node GetNode(Request request)
        {
            return AgentService.GetNode(request.NodeId);
        }

        /// <summary>
        /// Queues a status check for one message on the receiver worker. Param must pass
        /// Utils.IsGuid as a string, and the filter asks for a receipt check without forcing a
        /// load.
        /// </summary>
        private bool CreateCheckReceiptTask(Request request, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!node.IsPortalCallsAllowed)
            {
                string msg = $"Вызовы к порталу временно приостановлены, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, request.GetMsgGuid(), null, request.DbId, out result);
                return false;
            }
            string str = request.Param as string;
            if (Utils.IsGuid(str))
            {
                // The state moves to Processing before queueing, so a failed update queues
                // nothing.
                if (!UpdateRequestState(request, RequestState.Processing, out result))
                    return false;
                MessageFilter msgFilter = new MessageFilter
                {
                    MessageId = str,
                    CheckReceipt = true,
                    ForceLoad = false,
                };
                AddTask2Main(new RctTask(BwType.Receiver, request.NodeId, DateTime.Now, msgFilter, request.DbId), false);
                DbWorker.SaveEvent(request.NodeId, request.GetPrefix() + " задание по проверке статусов сообщения: " + request.GetMsgGuid(),
                    EventType.Info, request.GetMsgGuid(), null, request.DbId, out result);
                return true;
            }
            SaveRequestWithError(request, out result, $"Некорректный Id сообщения: '{str}', задание: {request}");
            return false;
        }

        /// <summary>
        /// Check requests reuse the load path with forceLoad off and, unlike Load, do not check
        /// that the Loader worker is active.
        /// </summary>
        private bool CreateCheckTask(Request request, out Result result)
        {
            return CreateGetMessageTask(request, false, out result);
        }

        /// <summary>
        /// Queues a load of all messages in a period on the receiver worker. Param may be a ready
        /// MessageFilter or a DatePeriod, which is turned into a filter for every message type.
        /// </summary>
        private bool CreateGetMessagesByPeriodTask(Request request, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            // This path checks the node's receive flag, not IsPortalCallsAllowed as the other
            // receiver tasks do.
            if (!IsActive(BwType.Receiver) || !node.IsReceiveActive)
            {
                string msg = $"Загрузка не активна, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, request.GetMsgGuid(), null, request.DbId, out result);
                return false;
            }
            MessageFilter msgFilter = null;
            if (request.Param is MessageFilter mf)
            {
                msgFilter = mf;
            }
            else if (request.Param is DatePeriod dp)
            {
                msgFilter = new MessageFilter
                {
                    MinDateTime = dp.MinDateTime,
                    MaxDateTime = dp.MaxDateTime,
                    Type = MessageType.Everything
                };
            }
            // A missing filter, or one without MinDateTime, is treated as a bad parameter.
            // MaxDateTime is not checked.
            if (msgFilter != null && msgFilter.MinDateTime.HasValue)
            {
                if (!UpdateRequestState(request, RequestState.Processing, out result))
                    return false;
                AddTask2Main(new RctTask(BwType.Receiver, request.NodeId, DateTime.Now, msgFilter, request.DbId), false);
                DbWorker.SaveEvent(request.NodeId,
                    request.GetPrefix() + " задание по загрузке сообщений за период: " + Utils.GetDatePeriodString(msgFilter.MinDateTime, msgFilter.MaxDateTime),
                    EventType.Info, null, null, request.DbId, out result);
                return true;
            }
            else
            {
                SaveRequestWithError(request, out result);
                return false;
            }
        }
        /// <summary>
        /// Marks the request Error with msg, or with a default text naming its parameters when msg
        /// is null, then logs the text and saves the request. result is the outcome of that save,
        /// so the caller's error count depends on the save rather than on the original problem.
        /// </summary>
        private void SaveRequestWithError(Request request, out Result result, string msg = null)
        {
            request.State = RequestState.Error;
            request.ErrorDesc = msg ?? $"некорректный параметр '{request.GetTrParamsStr()}' для задания:{request}";
            LogError(false, request.ErrorDesc);
            DbWorker.SaveRequest(request, out result);
        }

        /// <summary>
        /// Marks the request Error because its node has no configuration.
        /// </summary>
        private void SaveRequestNodeError(Request request, out Result result)
        {
            SaveRequestWithError(request, out result, $"не найдена конфигурация '{request.NodeId}' для задания:{request}");
        }

        /// <summary>
        /// Shared by Load and Check: queues a single-message fetch on the receiver worker. The
        /// filter always checks the receipt, and forceLoad comes from the caller, true for Load and
        /// false for Check.
        /// </summary>
        private bool CreateGetMessageTask(Request request, bool forceLoad, out Result result)
        {
            result = new Result();
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!node.IsPortalCallsAllowed)
            {
                string msg = $"Вызовы к порталу временно приостановлены, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, request.GetMsgGuid(), null, request.DbId, out result);
                return false;
            }
            string str = request.Param as string;
            if (Utils.IsGuid(str))
            {
                if (!UpdateRequestState(request, RequestState.Processing, out result))
                    return false;
                MessageFilter msgFilter = new MessageFilter
                {
                    MessageId = str,
                    ForceLoad = forceLoad,
                    CheckReceipt = true,
                };
                AddTask2Main(new RctTask(BwType.Receiver, request.NodeId, DateTime.Now, msgFilter, request.DbId), false);
                DbWorker.SaveEvent(request.NodeId, request.GetPrefix() + " задание по загрузке сообщения: " + request.GetMsgGuid(), EventType.Info, request.GetMsgGuid(), null, request.DbId, out result);
                return true;
            }
            SaveRequestWithError(request, out result, $"Некорректный Id сообщения: '{str}', задание: {request}");
            return false;
        }

        /// <summary>
        /// Queues deletion of message files on the file processor worker. It needs no node lookup
        /// or portal check, only a Messages2Delete param.
        /// </summary>
        private bool CreateDeleteMessageFilesTask(Request request, out Result result)
        {
            result = new Result();
            if (request.Param is Messages2Delete msgs2Del)
            {
                if (!UpdateRequestState(request, RequestState.Processing, out result))
                    return false;
                AddTask2Main(new RctTask(BwType.FileProcessor, request.NodeId, DateTime.Now, msgs2Del, request.DbId), false);
                DbWorker.SaveEvent(request.NodeId, request.GetPrefix() + " задание по удалению файлов сообщений: " + msgs2Del.MsgIds,
                    EventType.Info, request.GetMsgGuid(), null, request.DbId, out result);
                return true;
            }

            SaveRequestWithError(request, out result);
            return false;
        }

        /// <summary>
        /// Queues deletion of messages from the portal through the Sender worker. It needs a known
        /// node with portal calls allowed and a Messages2Delete param. result is only reset after
        /// the node checks, because those paths set it themselves.
        /// </summary>
        private bool CreateDeleteFromPortalTask(Request request, out Result result)
        {
            var node = GetNode(request);
            if (node == null)
            {
                SaveRequestNodeError(request, out result);
                return false;
            }
            if (!node.IsPortalCallsAllowed)
            {
                string msg = $"Вызовы к порталу временно приостановлены, пропускаем задание: {request}";
                LogWarn(msg);
                DbWorker.SaveEvent(request.NodeId, msg, EventType.Warn, request.GetMsgGuid(), null, request.DbId, out result);
                return false;
            }
            result = new Result();
            var msgs2Del = request.Param as Messages2Delete;
            if (msgs2Del != null)
            {
                if (!UpdateRequestState(request, RequestState.Processing, out result))
                    return false;
                AddTask2Main(new RctTask(BwType.Sender, request.NodeId, DateTime.Now, msgs2Del, request.DbId), false);
                DbWorker.SaveEvent(request.NodeId, $"{request.GetPrefix()} задание по удалению сообщений с Portal5: {msgs2Del}",
                    EventType.Info, null, null, request.DbId, out result);
                return true;
            }
            SaveRequestWithError(request, out result);
            return false;
        }
    }
}
