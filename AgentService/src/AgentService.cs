/*
 * Entry point of the Windows service. Main picks a console test, installs db.cfg, or runs the
 * service. OnStart reads the configuration and starts MainThread with a Start task. OnStop queues
 * a Stop task and waits on MainThread.IsFinished. The node list is static, shared by all threads
 * and guarded by a lock on the list itself; Nodes hands out snapshot copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using AgentCore;

namespace AgentService
{
    /// <summary>
    /// Служба TorteRa: запускает основной поток с рабочими потоками; хранит узлы (конфигурации порталов)
    /// </summary>
    public class AgentService : ServiceBase
    {
        /// <summary>
        /// All access to this list goes through lock (nodes).
        /// </summary>
        private static readonly List<Node> nodes = new List<Node>();
        private MainThread mainThread;

        public AgentService()
        {
            ServiceName = "TorteRa";
            CanStop = true;
        }

        /// <summary>
        /// -console: проверка в консоли (Test.TestService), -c: db.cfg из шаблона, иначе - служба
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Any(a => Utils.EqualsIgnoreCase(a, "-console")))
                Test.TestService();
            else if (args.Any(a => Utils.EqualsIgnoreCase(a, "-c")))
            {
                Directory.CreateDirectory(ServiceConfig.ComposeWorkFolder());
                // The work folder is created first so the installed config file has a folder to go
                // into.
                Console.WriteLine(ConfigUtils.InstallDbConfigFromTemplate(ServiceConfig.DbConfigFileName, true));
            }
            else
                Run(new AgentService());
        }

        protected override void OnStart(string[] args)
        {
            if (!ServiceConfig.ReadConfig())
            {
                ExitCode = 1;
                // Throwing from OnStart makes ServiceBase fail the start; ExitCode 1 is set before
                // the throw.
                throw new Exception("Ошибка чтения конфигурации, служба не запущена");
            }
            LogVersion();
            mainThread = new MainThread(null, "MainThread", ServiceConfig.WorkPeriod);
            mainThread.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Start), false);
            mainThread.RunWorkerAsync();
        }

        protected override void OnStop()
        {
            mainThread?.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Stop), false);
            // Returns when Stop sets IsFinished or after two minutes, whichever comes first.
            MainThread.IsFinished.WaitOne(TimeSpan.FromMinutes(2));
        }

        public static Node GetNode(string nodeId)
        {
            // Monitor locks are reentrant, so UpdateNode can call GetNode while it already holds
            // this lock.
            lock (nodes)
                return nodes.FirstOrDefault(n => n.NodeId == nodeId);
        }

        public static IEnumerable<Node> Nodes
        {
            get
            {
                lock (nodes)
                    return nodes.ToList();
            }
        }

        /// <summary>
        /// Узлы по списку конфигураций: новые добавляются, имеющиеся получают конфигурацию, прочие удаляются
        /// </summary>
        public static void UpdateNodes(List<PortalConfig> configs)
        {
            lock (nodes)
            {
                // Nodes whose id is missing from configs are dropped first, then each config adds
                // or updates its node. An empty list removes every node. With duplicate NodeIds
                // the last config wins.
                nodes.RemoveAll(n => configs.All(c => c.NodeId != n.NodeId));
                foreach (var config in configs)
                    UpdateNode(config.NodeId, config);
            }
        }

        /// <summary>
        /// Конфигурация одного узла; null - узел удален
        /// </summary>
        public static void UpdateNode(string nodeId, PortalConfig config)
        {
            lock (nodes)
            {
                var node = GetNode(nodeId);
                if (config == null)
                    nodes.Remove(node);
                else if (node == null)
                    nodes.Add(new Node(config));
                else
                    node.SetConfig(config);
            }
            // Logging happens after the lock is released.
            AnLogger.Info($"Конфигурация '{nodeId}' {(config == null ? "удалена" : "загружена: " + config)}");
        }

        public static void LogVersion()
        {
            AnLogger.Debug($"Сервис TorteRa, версия {Commons.Version}, конфигураций: {Nodes.Count()}");
        }
    }
}
