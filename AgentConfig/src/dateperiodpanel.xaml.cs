/*
 * Edits a date period through two date pickers and turns the chosen end day into an exclusive
 * bound one day later. Owners set the two Required flags before validation to decide which ends
 * may be left empty.
 */
namespace AgentConfig
{
    using System.Windows.Controls;
    using AgentCore;

    public partial class DatePeriodPanel : UserControl, IUserDataControl
    {
        public bool MinDateRequired = true;
        public bool MaxDateRequired;

        public DatePeriodPanel()
        {
            InitializeComponent();
        }

        public void SetData(object data)
        {
            DatePeriod period = data as DatePeriod;
            DateFrom.SelectedDate = period?.MinDateTime;
            DateTo.SelectedDate = period?.MaxDateTime;
        }

        public object GetData()
        {
            // Adding one day makes the end exclusive: picking the 10th as both start and end gives
            // a period from the 10th up to the 11th.
            return new DatePeriod {MinDateTime = DateFrom.SelectedDate, MaxDateTime = DateTo.SelectedDate?.AddDays(1)};
        }

        public bool Validate(out string message)
        {
            message = "";
            DatePeriod period = (DatePeriod) GetData();
            if (MinDateRequired && !period.MinDateTime.HasValue)
            {
                message = "не задано начало периода";
                return false;
            }

            if (MaxDateRequired && !period.MaxDateTime.HasValue)
            {
                message = "не задан конец периода";
                return false;
            }

            // Because of the added day, equal start and end dates still pass; only an end picked
            // before the start gives a comparison of zero or more and is rejected.
            if (period.MinDateTime.HasValue && period.MaxDateTime.HasValue &&
                AgentCore.Utils.CompareDates(period.MinDateTime, period.MaxDateTime) >= 0)
            {
                message = "конец периода не может быть раньше начала";
                return false;
            }

            return true;
        }
    }
}
