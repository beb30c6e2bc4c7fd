/*
 * Coordinates the worker threads. Tasks from this thread's own queue arrive in WorkerTask. Tasks
 * for other worker types are forwarded to the worker of that type, and Main tasks run Start, Stop,
 * CheckDb or CheckLicense. Start creates five workers and queues the periodic jobs. TaskDone
 * requeues periodic tasks and repeatable failed tasks. UpdatePortalConfig and UpdateCheckup
 * rebuild one node's config and receive tasks, and retire the old tasks by setting IsActive to
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AgentCore;

namespace AgentService
{
    /// <summary>
    /// Основной поток: запускает и останавливает рабочие потоки, ставит периодические задачи,
    /// передает задачи рабочим потокам их типа, проверяет БД и лицензии
    /// </summary>
    public class MainThread : BwBase
    {
        /// <summary>
        /// One hour between quota checks for each node.
        /// </summary>
        private const int QuotaPeriodSeconds = 3600;
        /// <summary>
        /// One day between dictionary checks, and also between license checks.
        /// </summary>
        private const int DictionaryPeriodSeconds = 24 * 3600;
        /// <summary>
        /// Stop waits at most this many one-second sleeps for busy workers.
        /// </summary>
        private const int StopWaitSeconds = 60;

        /// <summary>
        /// Static and set only at the end of Stop; AgentService.OnStop waits on it.
        /// </summary>
        public static readonly ManualResetEvent IsFinished = new ManualResetEvent(false);
        /// <summary>
        /// Volatile because CheckDb writes it on this thread, while IsDbOk can be read from other
        /// threads.
        /// </summary>
        private static volatile bool dbOk;

        /// <summary>
        /// Filled only in Start. Before that, Queue finds no worker for non-Main tasks.
        /// </summary>
        private readonly Dictionary<BwType, BwBase> workers = new Dictionary<BwType, BwBase>();
        /// <summary>
        /// Периодические задачи приема по узлам (отменяются при обновлении фильтров)
        /// </summary>
        private readonly Dictionary<string, List<RctTask>> receiveTasks = new Dictionary<string, List<RctTask>>();

        public MainThread(MainThread mainThread, string workerName, int periodSeconds)
            : base(mainThread, BwType.Main, workerName, periodSeconds)
        {
        }

        public static bool IsDbOk() => dbOk;

        /// <summary>
        /// Остановка еще не завершена: работает основной или рабочий поток
        /// </summary>
        public bool HasCancellationPending()
        {
            // Also true while this thread itself is still busy.
            return IsBusy || workers.Values.Any(w => w.IsBusy);
        }

        protected override Result WorkerTask(RctTask task)
        {
            var result = new Result();
            // A non-Main task is forwarded and reported here as Ok; its real result comes from the
            // worker that runs it.
            if (task.WorkerType != BwType.Main)
            {
                Queue(task);
                return result;
            }
            switch (task.Argument)
            {
                case MainThreadTask.Start:
                    Start();
                    break;
                case MainThreadTask.Stop:
                    Stop();
                    break;
                case MainThreadTask.CheckDb:
                    // Only CheckDb replaces the result. Start, Stop and CheckLicense leave it Ok.
                    CheckDb(out result);
                    break;
                case MainThreadTask.CheckLicense:
                    CheckLicense();
                    break;
                default:
                    result.Set(ErrorCode.Error, "Ошибка основного потока", $"Неверный аргумент {task}");
                    break;
            }
            return result;
        }

        /// <summary>
        /// Задача - в очередь рабочего потока её типа
        /// </summary>
        private void Queue(RctTask task)
        {
            // A Main task goes back into this thread's own queue. For any other type, a missing
            // worker means the task is logged and dropped.
            if (task.WorkerType == BwType.Main)
                AddTask(task);
            else if (workers.TryGetValue(task.WorkerType, out var worker))
                worker.AddTask(task);
            else
                LogError(false, $"нет рабочего потока для задачи {task}");
        }

        private void Start()
        {
            // Checking the database before the workers start sets dbOk for them. The result is
            // discarded here because CheckDb logs failures itself.
            CheckDb(out _);
            int period = ServiceConfig.WorkPeriod;
            workers[BwType.TaskMonitor] = new BwTaskMonitor(this, "TaskMonitor", period);
            workers[BwType.Receiver] = new BwReceiver(this, "Receiver", period);
            workers[BwType.Loader] = new BwLoader(this, "Loader", period);
            workers[BwType.Sender] = new BwSender(this, "Sender", period);
            workers[BwType.FileProcessor] = new BwFileProcessor(this, "FileProcessor", period);
            foreach (var worker in workers.Values)
                worker.RunWorkerAsync();

            var now = DateTime.Now;
            Queue(new RctTask(BwType.TaskMonitor, null, now, ServiceConfig.TaskCheckPeriodSeconds, RequestState.New));
            Queue(new RctTask(BwType.FileProcessor, null, now, ServiceConfig.TaskCheckPeriodSeconds, new PereodicJob(CheckType.Output)));
            // The first periodic database check is delayed by one period, because one has just run
            // above.
            Queue(new RctTask(BwType.Main, null, now.AddSeconds(ServiceConfig.TaskCheckPeriodSeconds), ServiceConfig.TaskCheckPeriodSeconds, MainThreadTask.CheckDb));
            Queue(new RctTask(BwType.Main, null, now, DictionaryPeriodSeconds, MainThreadTask.CheckLicense));
            foreach (var node in AgentService.Nodes)
            {
                // A failed filter read is logged, but the node's quota and dictionary jobs are
                // still queued.
                UpdateCheckup(node.NodeId, out var result);
                if (!result.IsOk)
                    LogError(false, $"ошибка чтения фильтров приема {node}: {result}");
                QueueNodeJobs(node.NodeId);
            }
            LogInfo($"запущены рабочие потоки: {workers.Count}, конфигураций: {AgentService.Nodes.Count()}");
        }

        /// <summary>
        /// Периодические проверки квоты и справочников узла
        /// </summary>
        private void QueueNodeJobs(string nodeId)
        {
            Queue(new RctTask(BwType.Receiver, nodeId, DateTime.Now, QuotaPeriodSeconds, new PereodicJob(CheckType.Quota)));
            Queue(new RctTask(BwType.Receiver, nodeId, DateTime.Now, DictionaryPeriodSeconds, new PereodicJob(CheckType.Dictionary)));
        }

        /// <summary>
        /// Остановка рабочих потоков и себя; ожидающие задачи сохраняются потоками в файлы .tsk
        /// </summary>
        private void Stop()
        {
            // Workers are asked to cancel first, then this thread. The loop below then polls once
            // a second.
            foreach (var worker in workers.Values)
                worker.CancelAsync();
            CancelAsync();
            // With a worker that stays busy, the wait ends after StopWaitSeconds (60 s), and
            // IsFinished is still set afterwards.
            for (int i = 0; i < StopWaitSeconds && workers.Values.Any(w => w.IsBusy); i++)
                Thread.Sleep(1000);
            LogInfo("рабочие потоки остановлены");
            IsFinished.Set();
        }

        /// <summary>
        /// Проверка подключения к БД и отметка работы сервиса (live_ts)
        /// </summary>
        private void CheckDb(out Result result)
        {
            result = new Result();
            var wasOk = dbOk;
            // The connection check fills result through ref.
            dbOk = DbWorker.CheckDatabaseConnection(ref result);
            if (dbOk)
                DbWorker.SaveParameter("live_ts", DateTime.Now.ToString("o"), out result);
            // Every failed check is logged. The recovery message appears only on the change from
            // no connection to connected.
            if (!dbOk)
                LogError(true, $"нет подключения к БД: {result}");
            else if (!wasOk)
                LogInfo("подключение к БД установлено");
        }

        private void CheckLicense()
        {
            foreach (var node in AgentService.Nodes)
            {
                var info = LicenseUtil.GetLicenseInfo(node.Config.Username, node.Config.LicenseKey);
                if (info.IsOk)
                    LogInfo($"лицензия {node}: {info}");
                else
                    LogWarn($"лицензия {node}: {info}");
            }
        }

        /// <summary>
        /// Состояние задания сохраняется; периодическая задача ставится снова, неудачная разовая - повторяется
        /// </summary>
        protected override void TaskDone(RctTask task)
        {
            // Tasks retired by UpdateCheckup or by cancellation end here, with no requeue and no
            // state save.
            if (!task.IsActive)
                return;
            if (task.IsPeriodic)
            {
                // A periodic task is shifted and requeued, then falls through to save the request
                // state.
                task.ShiftExpectedTime();
                Queue(task);
            }
            else if (!task.IsSuccess && task.CanBeRepeated)
            {
                // A failed task that can be repeated is retried after InactivityDelaySec. It
                // returns without saving state, so the state is saved only once it succeeds or can
                // no longer be repeated.
                task.SetExpectedTime(ServiceConfig.InactivityDelaySec);
                Queue(task);
                return;
            }
            if (task.HasRequest)
                SaveTaskState(task.RequestId, task.Result ?? new Result());
        }

        /// <summary>
        /// Перечитывание конфигурации узла из БД; новый узел получает проверки квоты и справочников,
        /// задачи удаленного узла отменяются
        /// </summary>
        public void UpdatePortalConfig(string nodeId, bool force, out Result result)
        {
            // An empty list means the node is gone: config becomes null below and UpdateNode
            // removes the node.
            var configs = DbWorker.GetNodesList(nodeId, out result);
            if (!result.IsOk)
                return;
            var config = configs.FirstOrDefault();
            var node = AgentService.GetNode(nodeId);
            // The node is updated when forced, removed, new or changed. Otherwise the existing
            // node keeps its current config object.
            if (force || config == null || node == null || config.IsDifferent(node.Config))
                AgentService.UpdateNode(nodeId, config);
            // node was read before the update, so null here means the node has just appeared. Only
            // a new node gets quota and dictionary jobs; an existing node keeps the ones it has.
            if (node == null && config != null)
                QueueNodeJobs(nodeId);
            // Tasks of nodes that no longer exist are cancelled in this thread and in every worker
            // after the node list has changed.
            CancelNoNodeTasks();
            foreach (var worker in workers.Values)
                worker.CancelNoNodeTasks();
            // The result of UpdatePortalConfig becomes the result of the receive-task rebuild.
            UpdateCheckup(nodeId, out result);
        }

        /// <summary>
        /// Периодические задачи приема узла заново по его фильтрам (без фильтров - все сообщения)
        /// </summary>
        public void UpdateCheckup(string nodeId, out Result result)
        {
            result = new Result();
            // The lock keeps two rebuilds from mixing old and new task lists for the same node.
            lock (receiveTasks)
            {
                // Old tasks already sitting in worker queues cannot be taken out, so they are
                // marked inactive, and TaskDone then drops them.
                if (receiveTasks.TryGetValue(nodeId, out var tasks))
                    tasks.ForEach(t => t.IsActive = false);
                receiveTasks.Remove(nodeId);
                var node = AgentService.GetNode(nodeId);
                // A removed node or a node with receiving turned off ends with no receive tasks,
                // and result stays Ok.
                if (node == null || !node.IsReceiveActive)
                    return;
                var filters = DbWorker.GetCheckupFilters(nodeId, out result);
                if (!result.IsOk)
                    return;
                // Example: filters with Zadacha "A" and "B" give two tasks, one per task name. No
                // filters give one task with Task set to null. With ReceiveOutBox on, the type is
                // Everything and receipts are checked; otherwise only Inbox is read.
                var tasks2Add = (filters.Count > 0 ? filters.Select(f => f.Zadacha) : new string[] { null }).Select(task =>
                    new RctTask(BwType.Receiver, nodeId, DateTime.Now, node.ReceivePeriodSeconds, new MessageFilter
                    {
                        Task = task,
                        Type = node.Config.ReceiveOutBox ? MessageType.Everything : MessageType.Inbox,
                        CheckReceipt = node.Config.ReceiveOutBox,
                        LastRecvDateTime = node.Config.LastRecvTime
                    })).ToList();
                // Each task goes to the Receiver worker through Queue, with its first run set to
                // now.
                tasks2Add.ForEach(Queue);
                receiveTasks[nodeId] = tasks2Add;
                LogInfo($"задачи приема {node}: {tasks2Add.Count}");
            }
        }
    }
}
