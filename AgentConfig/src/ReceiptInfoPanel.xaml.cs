/*
 * Shows one Receipt in the panel: its status text, its status time in local time, an optional
 * message, and one FileInfoPanel per attached file. SetData can be called again on the same panel,
 * because the file list is cleared before it is rebuilt.
 */
using System.Windows.Controls;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Квитанция сообщения: статус, время и файлы
    /// </summary>
    public partial class ReceiptInfoPanel : UserControl
    {
        public ReceiptInfoPanel()
        {
            InitializeComponent();
        }

        public void SetData(Receipt receipt)
        {
            TextStatus.Text = new MessageStatusUtil(receipt.Status).getStatusString();
            // A null StatusTime shows as an empty string instead of a date.
            TextTime.Text = receipt.StatusTime.HasValue ? Utils.Date2Str(receipt.StatusTime.Value.ToLocalTime(), "dd.MM.yyyy HH:mm:ss") : "";
            TextMessage.Text = receipt.Message ?? "";
            TextMessage.HideElement(string.IsNullOrWhiteSpace(receipt.Message));
            FilesPanel.Children.Clear();
            // A null Files array counts as empty, so no file panels are added.
            foreach (var file in receipt.Files ?? new Files[0])
            {
                var infoPanel = new FileInfoPanel();
                infoPanel.SetData(file);
                FilesPanel.Children.Add(infoPanel);
            }
        }
    }
}
