/*
 * Edits a MessageRule. SetData copies a clone of the rule into the text boxes and check boxes.
 * GetData writes the control values back onto that clone and rebuilds its filter and action lists.
 * Validate checks the input, then calls GetData and saves the rule to the database, so a
 * successful validation means the rule is already stored. GetData needs an earlier SetData with a
 * MessageRule, or messageRule is null.
 */
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Логика взаимодействия для RuleInEditPanel.xaml
    /// </summary>
    public partial class RuleInEditPanel : UserControl, IUserDataControl
    {
        private MessageRule messageRule;
        
        public RuleInEditPanel()
        {
            InitializeComponent();
            TextBlockSavePath.ToolTip = "Задайте один или несколько путей для выгрузки файлов сообщений:\n" +
                                        " - пути задются для машины, на которой выполняется сервис\n" +
                                        " - пути разделяются новой строкой или точкой с запятой\n" +
                                        " - " + MessageRule.GetPatternsInfo();
            TextBoxTaskname.ToolTip = "Перечесление возможных значений поля 'Задача' (Zadacha_159,Zadacha_131)." +
                                      "\nПустое значение или * = любое значение.";
        }

        public void SetData(object data)
        {
            if (!(data is MessageRule rule)) return;

            // Edits go to the copy only; the rule passed in stays unchanged.
            messageRule = (MessageRule) rule.Clone();

            TextBoxName.Text = messageRule.Name;
            TextBoxPriority.Text = messageRule.Priority.ToString();
            CheckBoxActive.IsChecked = messageRule.IsActive;

            // Only Taskname and Subject filters are shown. GetData clears the list and adds back
            // only these two, so filters with other keys are dropped on save.
            foreach (MsgFilter filter in messageRule.Filters.List)
            {
                if (filter.Key == FilterKey.Taskname) TextBoxTaskname.Text = filter.Param;
                else if (filter.Key == FilterKey.Subject)
                    TextBoxSubject.Text = filter.Param;
            }

            foreach (MsgAction action in messageRule.Actions.List)
            {
                if (action.Key == ActionKey.SavePath)
                {
                    // Stored paths are separated by semicolons and displayed one per line.
                    if (!string.IsNullOrEmpty(action.Param)) TextBlockSavePath.Text = action.Param.Replace(';', '\n');
                    // A SavePath action also ticks Save, so after a round trip the rule gets an
                    // explicit Save action as well.
                    CheckBoxSave.IsChecked = true;
                }
                else if (action.Key == ActionKey.Save)
                {
                    CheckBoxSave.IsChecked = true;
                }

            }
        }


        private static readonly char[] SplitSymbols = {';', '\r', '\n'};

        public object GetData()
        {
            // The node comes from the current configuration and is null when none is loaded.
            messageRule.NodeId = AppWindow.PConfig?.NodeId;

            messageRule.Name = TextBoxName.Text;
            // Throws on an empty or out-of-range value; Validate checks both first.
            messageRule.Priority = int.Parse(TextBoxPriority.Text);
            messageRule.IsActive = CheckBoxActive.IsChecked == true;

            // Both lists are rebuilt from scratch, so an empty text box removes that filter or
            // action.
            messageRule.Filters.List.Clear();
            string param = TextBoxTaskname.Text.Trim();
            if (!string.IsNullOrEmpty(param))
                messageRule.Filters.List.Add(new MsgFilter(FilterKey.Taskname, param));

            param = TextBoxSubject.Text.Trim();
            if (!string.IsNullOrEmpty(param))
                messageRule.Filters.List.Add(new MsgFilter(FilterKey.Subject, param));


            messageRule.Actions.List.Clear();
            param = GetSavePathString();
            if (!string.IsNullOrEmpty(param))
                messageRule.Actions.List.Add(new MsgAction(ActionKey.SavePath, param));
            if (CheckBoxSave.IsChecked == true)
                messageRule.Actions.List.Add(new MsgAction(ActionKey.Save, null));

            return messageRule;
        }

        private string GetSavePathString()
        {
            StringBuilder sb = new StringBuilder();
            // Example: "C:\a\r\n\r\nD:\b; E:\c" becomes "C:\a;;D:\b; E:\c". After splitting and
            // dropping empty entries, it is joined again as "C:\a;D:\b; E:\c". Entries are not
            // trimmed, so the leading space stays.
            string[] paths = TextBlockSavePath.Text.Trim().Replace("\r\n", ";").Split(SplitSymbols,
                    System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string path in paths)
            {
                if (sb.Length > 0 && !string.IsNullOrWhiteSpace(path))
                    sb.Append(";");
                if (!string.IsNullOrWhiteSpace(path))
                    sb.Append(path);
            }

            return sb.ToString();
        }

        public bool Validate(out string message)
        {
            message = "";
            try
            {
                Utils.CheckParamEmpty(TextBoxName.Text, "Не задано имя");
                Utils.CheckParamEmpty(TextBoxPriority.Text, "Не задан приоритет (число от 0)");
                if (!int.TryParse(TextBoxPriority.Text, out _))
                    throw new RctException(ErrorCode.Validation, "Неверный приоритет (число от 0)");
                // At least one action is required: a non-empty save path or the Save check box.
                if (string.IsNullOrEmpty(GetSavePathString()) && CheckBoxSave.IsChecked != true)
                    throw new RctException(ErrorCode.NoData, "Не заданы действия", "Необходимо задать хотя бы одно действие");
                // GetData updates messageRule even when the following save fails.
                MessageRule rule = (MessageRule)GetData();
                DbWorker.SaveMsgRule(rule, out var result);
                if (!result.IsOk)
                    throw new RctException(result.Error, result.Message, result.MessageEx);
            }
            catch (RctException e)
            {
                message = e.GetMessages();
                return false;
            }

            return true;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true discards the typed text, so what gets through depends on the
            // result of Utils.IsDigitsRegex.
            e.Handled = Utils.IsDigitsRegex(e.Text);
        }
    }
}
