/*
 * Wraps one PortalConfig with its own PortalHttpClient and derives the node's folders from
 * ServiceConfig.WorkFolder and NodeId. SetConfig is the only way the config changes: it hands the
 * config to the client and creates the five folders, recording in IsFsEnabled whether that worked.
 * Folder paths, flags and the receive period read Config on each access, so they follow the latest
 * config.
 */
using System;
using System.IO;
using AgentCore;
using AgentHttpClient;

namespace AgentService
{
    /// <summary>
    /// Узел - конфигурация портала с её клиентом и папками &lt;WorkFolder&gt;/&lt;NodeId&gt;/in|out|sent|error|sending
    /// </summary>
    public class Node
    {
        public PortalConfig Config { get; private set; }
        /// <summary>
        /// One client per node, kept across config changes.
        /// </summary>
        public PortalHttpClient Portal { get; } = new PortalHttpClient();
        public bool IsFsEnabled { get; private set; }

        public Node(PortalConfig config)
        {
            SetConfig(config);
        }

        public string NodeId => Config.NodeId;
        /// <summary>
        /// Paths are recomputed on each access from the current NodeId and settings.
        /// </summary>
        private string Folder(string name) => Path.Combine(ServiceConfig.WorkFolder, NodeId, name);
        public string InFolder => Folder(ServiceConfig.InFdc);
        public string OutFolder => Folder(ServiceConfig.OutFdc);
        public string SentFolder => Folder(ServiceConfig.SentFdc);
        public string ErrorFolder => Folder(ServiceConfig.ErrorFdc);
        public string SendingFolder => Folder(ServiceConfig.SendingFdc);

        public bool IsSendActive => Config.IsSendActive;
        public bool IsReceiveActive => Config.ReceiveActive;
        /// <summary>
        /// После ответа 401 вызовы портала приостановлены до обновления конфигурации
        /// </summary>
        public bool IsPortalCallsAllowed => !Config.IsUnathorized();
        /// <summary>
        /// Example: a period of 5 minutes gives 300 seconds.
        /// </summary>
        public int ReceivePeriodSeconds => Config.ReceivePeriodMinutes * 60;

        /// <summary>
        /// Новая конфигурация передается клиенту портала; папки узла создаются, если их нет
        /// </summary>
        public void SetConfig(PortalConfig config)
        {
            // Config must be set first, because the folder paths and ToString read it.
            Config = config;
            Portal.SetPortalConfig(config);
            try
            {
                foreach (var folder in new[] { InFolder, OutFolder, SentFolder, ErrorFolder, SendingFolder })
                    Directory.CreateDirectory(folder);
                IsFsEnabled = true;
            }
            catch (Exception e)
            {
                // The error is logged, not thrown, so the node is still created or updated, with
                // IsFsEnabled marking the failure.
                IsFsEnabled = false;
                AnLogger.Error(true, $"Ошибка создания папок конфигурации {this}", e);
            }
        }

        public override string ToString()
        {
            return Config.ToString();
        }
    }
}
