/*
 * Collects the options for loading messages from a start date onward and returns them as a
 * MessageFilter for all message types. SetData ignores its argument and only clears the two
 * checkboxes.
 */
namespace AgentConfig
{
    using System.Windows.Controls;
    using AgentCore;

    public partial class DownloadMessagesPanel : UserControl, IUserDataControl
    {
        public DownloadMessagesPanel()
        {
            InitializeComponent();
            PeriodPanel.MinDateRequired = true;
            // Only the start is required; an empty end leaves the filter's maximum date unset.
            PeriodPanel.MaxDateRequired = false;
        }

        public void SetData(object data)
        {
            CheckBoxForceLoad.IsChecked = false;
            CheckBoxRepeatRules.IsChecked = false;
        }

        public object GetData()
        {
            DatePeriod period = (DatePeriod) PeriodPanel.GetData();
            return new MessageFilter
            {
                Type = MessageType.All, ForceLoad = CheckBoxForceLoad.IsChecked == true,
                RepeatRules = CheckBoxRepeatRules.IsChecked == true,
                MinDateTime = period.MinDateTime, MaxDateTime = period.MaxDateTime
            };
        }

        public bool Validate(out string message)
        {
            return PeriodPanel.Validate(out message);
        }
    }
}
