/*
 * Shows one message read-only: SetData stores it, fills the text fields, builds one panel per
 * attached file and per receipt, and hands the message to the correlated-messages panel.
 * SetDataFields can also be called alone to show another message without changing the stored one.
 * Clear runs before each fill so no stale fields or child panels remain.
 */
using System.Windows;
using System.Windows.Controls;
using AgentCore;
using System;

namespace AgentConfig
{
    /// <summary>
    /// Interaction logic for MessagePanel.xaml
    /// </summary>
    public partial class MessagePanel : UserControl, IUserDataControl
    {
        private Message message = null;

        public MessagePanel()
        {
            InitializeComponent();
        }

        private void ButtonDeleteMessage_OnClick(object sender, RoutedEventArgs e)
        {
            AppWindow.ShowMessage("Удаление сообщения", "Пока не реализовано", null);
        }

        private void ButtonUseRules_OnClick(object sender, RoutedEventArgs e)
        {
            AppWindow.ShowMessage("Применение правил к сообщению", "Пока не реализовано", null);
        }

        private void Clear()
        {
            TextBody.Text = "";
            TextDate.Text = "";
            TextFrom.Text = "";
            TextId.Text = "";
            TextSubj.Text = "";
            TextRegNum.Text = "";
            TextFilesInfo.Text = "";
            // RemoveRange from 0 over the full count empties the panel, so repeated calls do not
            // pile up child panels.
            AttachmentsPanel.Children.RemoveRange(0, AttachmentsPanel.Children.Count);
            ReceiptsPanel.Children.RemoveRange(0, ReceiptsPanel.Children.Count);
        }

        public void SetDataFields(Message msg)
        {
            Clear();
            if (msg == null) { return; }

            // SetData stores the message before calling here, so the button is enabled then; a
            // message shown directly that does not equal the stored one leaves it disabled.
            ButtonDeleteMessage.IsEnabled = msg.Equals(message);

            this.SetBaseDialogTitle((msg.IsInbox ? "Входящее" : "Исходящее") + " сообщение");

            TextBody.Text = msg.Text;
            // NaN makes WPF size the box to its content rather than keeping a size set for an
            // earlier message.
            TextBody.Width = TextBody.Height = Double.NaN;

            TextBody.HideElement(String.IsNullOrWhiteSpace(msg.Text));

            TextDate.Text = msg.CreationDateLocal;
            TextRegNum.Text = msg.RegNumber ?? "";
            TextFrom.Text = msg.From;
            TextId.Text = msg.Id;
            TextSubj.Text = msg.Title;
            TextFilesInfo.Text = String.Format("Файлов загружено: {0} из {1}", msg.FilesLoaded, msg.Files.Length); // файлов может быть 0

            ButtonUseRules.HideElement(!msg.IsInbox);

            foreach (Files file in msg.Files)
            {
                FileInfoPanel infoPanel = new FileInfoPanel();
                infoPanel.SetData(file);
                AttachmentsPanel.Children.Add(infoPanel);
            }

            // With no receipts the status text is shown instead, so the panel is never empty.
            if (msg.Receipts.Length == 0)
            {
                ReceiptsPanel.Children.Add(
                    new TextBlock() {Text = msg.StatusStrRus}
                );
            }
            else
            {
                foreach (Receipt r in msg.Receipts)
                {
                    ReceiptInfoPanel infoPanel = new ReceiptInfoPanel();
                    infoPanel.SetData(r);

                    ReceiptsPanel.Children.Add(infoPanel);
                }
            }
        }

        public void SetData(object data)
        {
            Message msg = data as Message;
            if (msg != null)
            {
                // Stored first so the equality check in SetDataFields sees this message.
                this.message = msg;
                SetDataFields(msg);
                // The back-reference is set before the correlated panel receives data.
                CorrelatedMessagesPanel.BaseMessagePanel = this;
                this.CorrelatedMessagesPanel.SetData(message);
                // Hidden when the message has no correlated messages.
                this.CorrelatedMessagesPanel.HideElement(!this.CorrelatedMessagesPanel.HasCorrelatedMessages);
            }
            else
                Clear();
        }

        /// <summary>
        /// Returns null and Validate always succeeds, so the host never gets edits from this panel.
        /// </summary>
        public object GetData()
        {
            return null;
        }

        public bool Validate(out string info)
        {
            info = null;
            return true;
        }

        private void ButtonCopyId_OnClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TextId.Text);
            AppWindow.ShowMessage("Идентификатор сообщения скопирован в буфер обмена", "Копирование в буфер", null);
        }
    }
}
