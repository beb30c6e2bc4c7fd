/*
 * Carries a loader task's argument: the message, its destination folder chosen by direction, an
 * optional copy path, and flags the loader sets as it loads and saves.
 */
using AgentCore;

namespace AgentService
{
    public class Message2Load
    {
        public readonly Message Message;
        public readonly string DestPath;
        public readonly string CopyPath;
        public bool DataLoaded;
        public bool DataSaved;
        public bool FullReload = true;
        public string MessageKind { get; set; }

        public Message2Load(Message message, Node node, string copyPath = null)
        {
            Message = message;
            // Inbox messages go to the node's incoming folder, all others to its sent folder.
            DestPath = message.IsInbox ? node.InFolder : node.SentFolder;
            CopyPath = copyPath;
        }

        public override string ToString()
        {
            return $"Сообщение={Message.Id}, " +
                   $"Путь={DestPath}, " +
                   $"Копия={CopyPath}, " +
                   $"Загружено={Utils.Bool2Str(DataLoaded)}, " +
                   $"Сохранено={Utils.Bool2Str(DataSaved)}";
        }

        public bool HasCopyPath => !string.IsNullOrEmpty(CopyPath);

        /// <summary>
        /// Scans the rule's actions in order: the first Copy returns at once with its parameter as
        /// copy path, a Load alone gives a plain load, and neither gives null. For actions Load
        /// then Copy with "X", the result copies to X.
        /// </summary>
        public static Message2Load CheckLoadAction(MessageRule rule, Message message, Node node)
        {
            bool hasLoadAction = false;
            foreach (var action in rule.Actions.List)
            {
                switch (action.Key)
                {
                    case ActionKey.Load:
                        hasLoadAction = true;
                        break;
                    case ActionKey.Copy:
                        return new Message2Load(message, node, action.Param);
                }
            }

            return hasLoadAction ? new Message2Load(message, node) : null;
        }
    }
}
