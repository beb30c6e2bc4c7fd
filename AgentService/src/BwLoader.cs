/*
 * Loads a message for a Message2Load argument: fetches its data through node.Portal into the
 * destination folder, saves the message to the database and, when a copy path is set, copies its
 * files there. The DataLoaded and DataSaved flags on the argument record how far it got.
 */
using AgentCore;

namespace AgentService
{
    public class BwLoader : BwBase
    {
        public BwLoader(MainThread mainThread, string workerName, int periodSeconds) 
            : base(mainThread, BwType.Loader, workerName, periodSeconds)
        {
        }
        protected override Result WorkerTask(RctTask task2do)
        {
            Result result;
            var node = AgentService.GetNode(task2do.NodeId);
            if (node == null)
                result = new Result
                { Error = ErrorCode.Error, Message = "Ошибка загрузки сообщения", MessageEx = $"Не найдена конфигурация '{task2do.NodeId}'" };
            else if (task2do.Argument is Message2Load m2L)
            {
                var msg = m2L.Message;
                // A load failure returns here, leaving DataSaved false and the message unsaved.
                m2L.DataLoaded = node.Portal.LoadMessageData(msg, m2L.DestPath, m2L.FullReload, out result);
                if (!result.IsOk) return result;

                if (task2do.HasRequest)
                    msg.RequestId = task2do.RequestId;
                DbWorker.SaveMessage(msg, ref result);
                m2L.DataSaved = result.IsOk;
                // Copying runs only after a successful save, with a copy path set and at least one
                // file; its outcome does not change the result.
                if (m2L.DataSaved && m2L.HasCopyPath && msg.Files.Length != 0)
                    FileUtils.CopyMessageFiles(msg, m2L.CopyPath, WorkerName);
            }
            else
                result = new Result
                    { Error = ErrorCode.Error, Message = "Ошибка загрузки сообщения", MessageEx = $"Неверный аргумент" };
            return result;
        }
    }
}
