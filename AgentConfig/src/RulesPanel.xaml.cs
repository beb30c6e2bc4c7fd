/*
 * Lists the message rules of the configuration selected in AppWindow.PConfig in a data grid, and
 * opens BaseDialog with RuleInEditPanel to create or edit a rule. The grid is bound once to a
 * private list. Refresh refills that list from DbWorker.GetMsgRules and then makes the grid
 * re-read it. A dialog that ends with success triggers another Refresh, so the grid shows the
 * stored state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Правила обработки входящих сообщений текущей конфигурации
    /// </summary>
    public partial class RulesPanel : UserControl, IBaseDataPanel
    {
        /// <summary>
        /// The grid stays bound to this one list instance, and its contents are replaced in place.
        /// The list does not notify the grid, so every change needs RulesDataGrid.Items.Refresh.
        /// </summary>
        private readonly List<MessageRule> rules = new List<MessageRule>();

        public RulesPanel()
        {
            InitializeComponent();
            RulesDataGrid.ItemsSource = rules;
        }

        public void Refresh()
        {
            rules.Clear();
            // With no configuration selected, the list stays empty and the grid is cleared.
            if (AppWindow.PConfig != null)
            {
                Result result = null;
                // The false argument returns inactive rules as well as active ones, ordered by
                // priority.
                var list = DbWorker.GetMsgRules(AppWindow.PConfig.NodeId, ref result, false);
                if (result.IsOk)
                    rules.AddRange(list);
                else
                    AppWindow.ShowError(result.Message, "Ошибка получения списка правил");
            }
            // Without this call the grid would keep showing rows from before Clear and AddRange.
            RulesDataGrid.Items.Refresh();
        }

        public bool CanLeave()
        {
            return true;
        }

        public void OnTimer()
        {
        }

        /// <summary>
        /// Правило сохраняет RuleInEditPanel при проверке данных диалога
        /// </summary>
        private void EditRule(MessageRule rule, string caption)
        {
            if (new BaseDialog(caption, new RuleInEditPanel()).Perform(rule))
                Refresh();
        }

        private void ButtonNew_OnClick(object sender, RoutedEventArgs e)
        {
            // NodeId is null when no configuration is selected.
            EditRule(new MessageRule { NodeId = AppWindow.PConfig?.NodeId }, "Новое правило");
        }

        private void ButtonEdit_OnClick(object sender, RoutedEventArgs e)
        {
            var rule = RulesDataGrid.GetSelectedObject<MessageRule>();
            if (rule == null)
            {
                AppWindow.ShowMessage("Выберите правило для изменения", "Не выбрано правило");
                return;
            }
            EditRule(rule, "Изменение правила");
        }

        private void ButtonRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            Refresh();
        }
    }
}
