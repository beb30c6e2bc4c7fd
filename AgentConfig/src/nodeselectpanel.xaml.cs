/*
 * Lets the user pick one PortalConfig from a list shown as radio buttons and returns the selected
 * object. GetData also records the delete-others checkbox in DeleteOthers, which callers read
 * after GetData or Validate has run.
 */
namespace AgentConfig
{
    using System.Collections.Generic;
    using System.Windows.Controls;
    using AgentCore;

    public partial class NodeSelectPanel : UserControl, IUserDataControl
    {
        /// <summary>
        /// Tracks the created radio buttons, so GetData can find the checked one without walking
        /// the panel's children.
        /// </summary>
        private readonly List<RadioButton> buttons = new List<RadioButton>();
        public bool DeleteOthers;

        public NodeSelectPanel()
        {
            InitializeComponent();
        }

        public void SetData(object data)
        {
            if (data is List<PortalConfig> dbConfigs)
            {
                foreach (var portalConfig in dbConfigs)
                {
                    // The Tag holds the configuration itself, which GetData returns; the Content
                    // is only the text shown to the user.
                    var button = new RadioButton {Tag = portalConfig, Content = portalConfig.ToString()};
                    NodesPanel.Children.Add(button);
                    buttons.Add(button);
                }
            }

            // The first entry starts selected, so a choice exists from the start.
            buttons[0].IsChecked = true;
        }

        public object GetData()
        {
            DeleteOthers = CheckBoxDeleteOther.IsChecked == true;
            foreach (RadioButton button in buttons)
            {
                if (button.IsChecked == true)
                {
                    return button.Tag;
                }
            }

            // Null means no button is checked, which Validate reports as an error.
            return null;
        }

        public bool Validate(out string message)
        {
            message = "";
            if (GetData() == null)
            {
                message = "не выбрана ни одна конфигурация";
                return false;
            }

            return true;
        }
    }
}
