/*
 * Edits database connection settings and validates them by building a DbConfig and letting
 * CheckIsValid throw. SetData fills the fields from a DbConfig, and GetData returns a new, trimmed
 * copy.
 */
namespace AgentConfig
{
    using System.Windows.Controls;
    using AgentCore;

    public partial class DbConfigPanel : UserControl, IUserDataControl
    {
        public DbConfigPanel()
        {
            InitializeComponent();
        }

        public void SetData(object data)
        {
            if (data is DbConfig dbConfig)
            {
                TextBoxAddress.Text = dbConfig.Address;
                // Shows the expected address format: one or more servers, each with an optional
                // port, separated by commas.
                TextAddressPattern.Content = "server1[:port1][,server2[:port2]]...";
                TextBoxUser.Text = dbConfig.User;
                TextBoxPassword.Password = dbConfig.Password;
                TextBoxDbName.Text = dbConfig.DbName;
                // The create-database checkbox is not loaded here, so it keeps its current state.
                CheckBoxSaveConfig.IsChecked = dbConfig.IsNeedSave;
            }
        }

        public object GetData()
        {
            return new DbConfig
            {
                Address = TextBoxAddress.Text.Trim(),
                User = TextBoxUser.Text.Trim(), Password = TextBoxPassword.Password.Trim(),
                DbName = TextBoxDbName.Text.Trim(),
                IsNeedSave = CheckBoxSaveConfig.IsChecked == true,
                IsCreateDb = CheckBoxCreateDb.IsChecked == true
            };
        }

        public bool Validate(out string message)
        {
            message = "";
            try
            {
                ((DbConfig) GetData()).CheckIsValid();
                return true;
            }
            catch (RctException e)
            {
                // The exception's messages become the text the hosting dialog shows as its error.
                message = e.GetMessages();
            }

            return false;
        }
    }
}
