/*
 * Asks which messages to delete and from where, in one of two modes. Passing a message list
 * selects list mode, with the direction taken from the list and the period hidden. Any other data
 * selects period mode, which needs both dates and at least one direction. The four flag properties
 * are filled only by GetData, so callers read them after GetData or Validate has run.
 */
namespace AgentConfig
{
    using System.Collections.Generic;
    using System.Windows.Controls;
    using AgentCore;

    public partial class DeleteMessagesPanel : UserControl, IUserDataControl
    {
        public bool DeleteFromPortal { get; private set; }
        public bool DeleteFromDb { get; private set; }
        public bool DeleteInbox { get; private set; }
        public bool DeleteOutbox { get; private set; }

        /// <summary>
        /// Set to true by SetData in list mode; it chooses list mode for validation and hiding the
        /// period panel.
        /// </summary>
        private bool deleteList;

        public DeleteMessagesPanel()
        {
            InitializeComponent();
            // Period mode needs both dates.
            PeriodPanel.MinDateRequired = PeriodPanel.MaxDateRequired = true;
        }

        public void SetData(object data)
        {
            if (data is List<Message> messages)
            {
                this.SetBaseDialogTitle("Удаление списка сообщений");
                deleteList = true;
                // The direction comes from the first message only, and the checkboxes are hidden
                // so the user cannot change it.
                CheckBoxInbox.IsChecked = messages[0].IsInbox;
                CheckBoxOutbox.IsChecked = !messages[0].IsInbox;
                CheckBoxInbox.HideElement(true);
                CheckBoxOutbox.HideElement(true);
            }
            else
            {
                this.SetBaseDialogTitle("Удаление сообщений за период");
                CheckBoxInbox.IsChecked = false;
                CheckBoxOutbox.IsChecked = false;
            }

            PeriodPanel.HideElement(deleteList);
            CheckBoxDeleteFromPortal.IsChecked = false;
            CheckBoxDeleteFromDb.IsChecked = false;
        }

        public object GetData()
        {
            DeleteFromDb = CheckBoxDeleteFromDb.IsChecked == true;
            DeleteFromPortal = CheckBoxDeleteFromPortal.IsChecked == true;
            DeleteInbox = CheckBoxInbox.IsChecked == true;
            DeleteOutbox = CheckBoxOutbox.IsChecked == true;
            // The period is returned in both modes; in list mode it is the unvalidated content of
            // the hidden period panel.
            return PeriodPanel.GetData();
        }

        public bool Validate(out string message)
        {
            message = "";
            if (!deleteList && !PeriodPanel.Validate(out message))
            {
                return false;
            }

            // GetData is called here only to refresh the four flag properties used in the checks
            // below.
            GetData();
            if (!DeleteInbox && !DeleteOutbox)
            {
                message = "Не выбран ни один вид сообщений";
                return false;
            }

            if (!DeleteFromDb && !DeleteFromPortal)
            {
                message = "Не выбрано ни одно действие";
                return false;
            }

            return true;
        }
    }
}
