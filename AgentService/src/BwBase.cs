/*
 * Runs a periodic background loop that takes due tasks from a locked in-memory list, executes each
 * through the subclass's WorkerTask and reports finished ones to the main thread. Tasks arrive
 * through AddTask, which queues a task here, forwards it to the main thread or rejects it,
 * depending on worker types. Each cycle does work only while the worker type is active, and for
 * every type but Main that depends on the database check in MainThread. On cancellation the loop
 * writes the remaining tasks to a text file in the work folder and exits. Helpers store request
 * outcomes in the database and prefix log lines with the worker name.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using AgentCore;

namespace AgentService
{
    public abstract class BwBase : BackgroundWorker
    {
        /// <summary>
        /// This list is reached from other threads through AddTask and CancelNoNodeTasks, so every
        /// access to it holds a lock on the list.
        /// </summary>
        private volatile List<RctTask> tasksActual = new List<RctTask>();
        /// <summary>
        /// Null when this worker is itself the main thread; GetMainThread then returns this
        /// instance.
        /// </summary>
        private readonly MainThread mainThread;
        protected readonly string WorkerName;
        /// <summary>
        /// Pause between loop cycles, e.g. periodSeconds 30 gives 30000 ms.
        /// </summary>
        private readonly int periodMs;
        /// <summary>
        /// Decides which tasks AddTask accepts and which finished tasks DoWork marks as processed.
        /// </summary>
        private readonly BwType type;

        protected BwBase(MainThread mainThread, BwType type, string workerName, int periodSeconds)
        {
            this.mainThread = mainThread;
            this.type = type;
            WorkerName = workerName;
            periodMs = periodSeconds * 1000;
            Init();
        }

        private void Init()
        {
            // Needed so that CancelAsync can set CancellationPending, which the loop polls.
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = false;
            DoWork += BwBase_DoWork;
            RunWorkerCompleted += BwBase_RunWorkerCompleted;
        }

        private void BwBase_DoWork(object sender, DoWorkEventArgs e)
        {
            LogInfo("запуск");
            BackgroundWorker worker = sender as BackgroundWorker;
            while (true)
            {
                // Cancellation is checked only at the top of a cycle, after the sleep and any
                // running tasks, so stopping can take up to one period plus task time; setting
                // e.Cancel makes RunWorkerCompleted see Cancelled.
                if (worker != null && worker.CancellationPending)
                {
                    e.Cancel = true;
                    LogInfo("получен сигнал завершения");
                    SaveTasks();
                    break;
                }

                if (IsActive())
                {
                    List<RctTask> tasks;
                    // Due tasks are copied under the lock and run outside it, so AddTask from
                    // other threads is not blocked while tasks execute.
                    lock (tasksActual)
                        tasks = tasksActual.FindAll(delegate (RctTask rctTask) { return rctTask.Time2Work; });
                    // Earliest expected time runs first.
                    foreach (var task in tasks.OrderBy((RctTask task) => task.TimeExpected))
                    {
                        // Each due task leaves the list before it runs, whether or not it then
                        // runs.
                        RemoveTask(task);
                        // Tasks marked inactive, e.g. by CancelNoNodeTasks, are dropped here
                        // without running.
                        if (task.IsActive)
                        {
                            LogDebug($"выполнение задачи {task}");
                            Result workResult = WorkerTask(task);
                            // The main worker accepts tasks of any type; for a task of another
                            // type WorkerTask runs, but the task is neither marked processed nor
                            // passed to TaskDone.
                            if (task.WorkerType.Equals(type))
                            {
                                task.Processed(workResult);
                                LogDebug($"задача выполнена {task}");
                                TaskDone(task);
                            }
                        }
                        else
                            LogDebug($"пропуск отмененной задачи {task}");
                    }
                }

                // The full period is slept even when IsActive was false, so an inactive worker
                // checks again one period later.
                Thread.Sleep(periodMs);
            }
        }
        private void BwBase_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is set when DoWork throws, for example the ArgumentOutOfRangeException from
            // IsActive for an unlisted type, which ends the loop.
            if (e.Error != null)
                LogError(true, "сбой выполнения", e.Error);
            else if (e.Cancelled)
                LogInfo("завершен по внешней команде");
            else
                LogInfo("завершился самостоятельно");
        }
        protected abstract Result WorkerTask(RctTask task);

        public void AddTask2Main(RctTask task, bool checkSame = false)
        {
            GetMainThread().AddTask(task, checkSame);
        }
        /// <summary>
        /// A task is queued here if its type matches this worker or this worker is Main; a Main
        /// task given to another worker is passed to the main thread; any other mismatch throws
        /// NotSupportedException. With checkSame, a task for which IsSame matches a queued one is
        /// dropped with a debug log.
        /// </summary>
        public void AddTask(RctTask task, bool checkSame = false)
        {
            if (task.WorkerType.Equals(type) || BwType.Main.Equals(type))
            {
                lock (tasksActual)
                {
                    var existingTask = checkSame ? tasksActual.Find(e => e.IsSame(task)) : null;
                    if (existingTask == null)
                    {
                        LogDebug($"{(task.Repeated ? "повторно " : "")}добавлена задача {task}");
                        tasksActual.Add(task);
                    }
                    else
                        LogDebug($"уже есть задача {task}, пропускаем");
                }
            }
            else if (BwType.Main.Equals(task.WorkerType))
                AddTask2Main(task, checkSame);
            else
                throw new NotSupportedException();
        }
        private void RemoveTask(RctTask task)
        {
            lock (tasksActual)
                tasksActual.Remove(task);
        }

        /// <summary>
        /// Writes one line per remaining task, its ToString text, to WorkerName.tsk in the work
        /// folder. The old file is deleted first, so an empty list leaves no file; errors are
        /// logged and not rethrown, so shutdown goes on.
        /// </summary>
        private void SaveTasks()
        {
            try
            {
                string fname = Path.Combine(ServiceConfig.WorkFolder, WorkerName + ".tsk");
                if (File.Exists(fname))
                    File.Delete(fname);
                List<RctTask> tasks;
                lock (tasksActual)
                    tasks = tasksActual.ToList();
                if (tasks.Count <= 0)
                    return;
                using (FileStream fs = File.OpenWrite(fname))
                {
                    UTF8Encoding encoder = new UTF8Encoding(true);
                    foreach (RctTask task in tasks)
                    {
                        var bytes = encoder.GetBytes(task + Environment.NewLine);
                        fs.Write(bytes, 0, bytes.Length);
                    }
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                LogError(false, $"Ошибка сохранения списка задач", e);
            }
        }

        public BwType GetWorkerType()
        {
            return type;
        }
        public bool IsActive()
        {
            return IsActive(type);
        }

        /// <summary>
        /// Main always runs; the other listed types run only while MainThread.IsDbOk returns true;
        /// any other value throws.
        /// </summary>
        protected static bool IsActive(BwType type)
        {
            switch (type)
            {
                case BwType.Main:
                    return true;
                case BwType.Receiver:
                case BwType.FileProcessor:
                case BwType.Loader:
                case BwType.Sender:
                case BwType.TaskMonitor:
                    return MainThread.IsDbOk();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        /// <summary>
        /// True only for Receiver, Loader and Sender; every other value, listed or not, gives
        /// false.
        /// </summary>
        protected static bool IsNetworkRequred(BwType type)
        {
            switch (type)
            {
                case BwType.Receiver:
                case BwType.Loader:
                case BwType.Sender:
                    return true;
                case BwType.Main:
                case BwType.TaskMonitor:
                case BwType.FileProcessor:
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Task argument for a periodic check; Param holds an optional extra value that is appended
        /// to ToString and handed to the check.
        /// </summary>
        protected class PereodicJob
        {
            public readonly CheckType Type;
            public string Param = string.Empty;

            public PereodicJob(CheckType type)
            {
                Type = type;
            }

            public override string ToString()
            {
                return $"Периодическая проверка {Type}" + (string.IsNullOrEmpty(Param) ? "" : $" {Param}");
            }
        }
        protected enum CheckType
        {
            /// <summary>
            /// Numbering starts at 1, so Quota is 2 and Dictionary 3.
            /// </summary>
            Output = 1,
            Quota,
            Dictionary
        }
        /// <summary>
        /// Subclasses may override to add work on completion; this default only reports the task to
        /// the main thread.
        /// </summary>
        protected virtual void TaskDone(RctTask task)
        {
            GetMainThread().TaskDone(task);
        }
        protected MainThread GetMainThread()
        {
            // When mainThread is null the cast assumes this worker is the MainThread; any other
            // subclass built with null would throw InvalidCastException here.
            return mainThread ?? (MainThread)this;
        }

        /// <summary>
        /// Loads the request by id and hands it to SaveRequestState; a database error or a missing
        /// request is only logged, so the stored state stays as it was.
        /// </summary>
        protected void SaveTaskState(long requestId, Result taskResult)
        {
            var request = DbWorker.GetRequest(requestId, out var res);
            if (!res.IsOk)
                LogError(false, $"ошибка получения данных: {res}");
            else if (request == null)
                LogError(false, $"не найдено задание id={requestId}");
            else
            {
                SaveRequestState(request, taskResult);
            }
        }

        /// <summary>
        /// Sets the request to Ok, or to Error with the task result text as description, stores it
        /// through DbWorker and logs the request description at info or error level; a failed store
        /// is logged, not thrown.
        /// </summary>
        protected void SaveRequestState(Request request, Result taskResult)
        {
            Result result;
            if (taskResult.IsOk)
            {
                request.State = RequestState.Ok;
                DbWorker.SetRequestState(request.DbId, request.State, out result);
                LogInfo(request.DescForLog);
            }
            else
            {
                request.State = RequestState.Error;
                request.ErrorDesc = taskResult.ToString();
                DbWorker.SetRequestState(request.DbId, request.State, request.ErrorDesc, out result);
                LogError(false, request.DescForLog);
            }
            if (!result.IsOk)
                LogError(false, $"Ошибка обновления статуса задания {request}: {result}");
        }

        public void LogInfo(string msg)
        {
            AnLogger.Info(LogString(msg));
        }

        public void LogWarn(string msg)
        {
            AnLogger.Warn(LogString(msg));
        }

        public void LogDebug(string msg)
        {
            AnLogger.Debug(LogString(msg));
        }

        public void LogError(bool system, string msg)
        {
            AnLogger.Error(system, LogString(msg));
        }
        public void LogError(bool system, string msg, Exception e)
        {
            AnLogger.Error(system, LogString(msg), e);
        }

        /// <summary>
        /// Every log line is prefixed with the worker name.
        /// </summary>
        private string LogString(string msg)
        {
            return $"{WorkerName} {msg}";
        }

        /// <summary>
        /// Marks queued tasks whose node configuration is no longer found as inactive instead of
        /// removing them; DoWork drops them when they come due. Tasks without a node are left
        /// alone.
        /// </summary>
        public void CancelNoNodeTasks()
        {
            lock (tasksActual)
                foreach (var task in tasksActual.Where(task => task.HasNode && AgentService.GetNode(task.NodeId) == null))
                {
                    task.IsActive = false;
                    LogInfo($"Задача {task} отменена из-за отсутсвия конфигурации {task.NodeId}");
                }
        }
    }
}
