/*
 * Shows a message and the messages correlated with it as a tree. SetData loads the correlated set
 * from the database and takes the message without a correlation id as the root. AddChildNodes then
 * recursively attaches every message whose CorrelationId equals its parent's Id. Selecting a
 * stored message passes it to BaseMessagePanel. Selecting one still marked new offers to save a
 * request to load it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Логика взаимодействия для CorrelatedMessagesPanel.xaml
    /// </summary>
    public partial class CorrelatedMessagesPanel : UserControl, IUserDataControl
    {
        private Message baseMessage;
        private List<Message> correlatedMsgs;
        public MessagePanel BaseMessagePanel;
        
        private bool requestCreated;
        /// <summary>
        /// True only when more than one message was loaded, that is, the base message has at least
        /// one correlated partner; null or a single message gives false.
        /// </summary>
        public bool HasCorrelatedMessages => correlatedMsgs is { Count: > 1 };


        public CorrelatedMessagesPanel()
        {
            InitializeComponent();
        }

        private void OnMessageSelected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not TreeViewItem tvi || tvi.Tag is not Message msg) return;
            // Marking the routed event handled stops it from travelling further up the tree once
            // this item has been processed.
            e.Handled = true;
            if (!msg.IsNew)
            {
                BaseMessagePanel?.SetDataFields(msg);
                return;
            }

            // requestCreated is set only after a successful save and is not reset by SetData, so
            // after one request this panel no longer asks for any new message.
            if (!requestCreated && AppWindow.ShowQuestion("Создать запрос на загрузку сообщения?", "Сообщение отсутствует в БД"))
            {
                DbWorker.SaveRequest(new Request
                {
                    State = RequestState.New,
                    Type = RequestType.LoadMessage,
                    NodeId = AppWindow.PConfig?.NodeId,
                    Param = msg.Id
                }, out var result);
                if (!result.IsOk)
                    AppWindow.ShowError(result.Message, "Ошибка сохранения запроса на загрузку сообщений");
                else requestCreated = true;
            }
        }

        public void SetData(object data)
        {
            baseMessage = data as Message;
            if (baseMessage == null)
            {
                correlatedMsgs = null;
                Clear();
                return;
            }

            correlatedMsgs = DbWorker.GetCorrelatedMessages(baseMessage, true, out var result);
            if (!result.IsOk)
            {
                AppWindow.ShowError("Не удалось получить информацию о связанных сообщениях", "Ошибка");
                Clear();
                return;
            }

            // The root is the first message with an empty CorrelationId; the whole tree is built
            // downward from it.
            var parent = correlatedMsgs.Find(m => string.IsNullOrEmpty(m.CorrelationId));
            TreeViewItem tviParent = CreateMsgItem(parent);
            MessagesTree.Items.Add(tviParent);
            AddChildNodes(tviParent, parent);

            tviParent.IsExpanded = true;
        }

        private void AddChildNodes(TreeViewItem parentNode, Message parentMsg)
        {
            // Each level takes the messages pointing at the parent's Id, oldest first. Example: A
            // has no CorrelationId, B and C point at A, and D points at B; the result is A > (B >
            // D, C), with B before C if B was created earlier.
            foreach (Message msg in correlatedMsgs.FindAll(m=> parentMsg.Id.Equals(m.CorrelationId)).OrderBy(m => m.CreationDate))
            {
                TreeViewItem node = CreateMsgItem(msg);
                parentNode.Items.Add(node);
                parentNode.IsExpanded = true;
                AddChildNodes(node, msg);
            }
        }

        private TreeViewItem CreateMsgItem(Message msg)
        {
            // A message still marked new shows only its Id in gray, a stored one its Title in
            // black, and the base message is bold.
            return new TreeViewItem
            {
                Header = msg.IsNew ? msg.Id : msg.Title,
                Tag = msg,
                Foreground = msg.IsNew ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Black,
                FontWeight = Equals(msg, baseMessage) ? FontWeights.Bold : FontWeights.Normal
            };
        }

        private void Clear()
        {
            MessagesTree.Items.Clear();
        }


        public object GetData()
        {
            return baseMessage;
        }

        public bool Validate(out string message)
        {
            message = "";
            return true;
        }
    }
}
