using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using AgentCore;

namespace AgentConfig
{
    public partial class NodePanel : UserControl, IBaseDataPanel
    {
        private bool dataChanged;
        private PortalConfig currentNode;
        private bool settingData; // true пока данные из интерфейса переносятся в переменную

        public NodePanel()
        {
            InitializeComponent();
        }

        private void NodePanel_OnLoaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(Username);
        }

        public void Refresh()
        {
            SetData(AppWindow.PConfig); // обновилась версия БД, перезагружаем текущую конфигурацию
        }

        private void Clear()
        {
            settingData = true;
            foreach (TextBox tb in this.FindVisualChildren<TextBox>())
                tb.Text = "";
            foreach (CheckBox cb in this.FindVisualChildren<CheckBox>())
                cb.IsChecked = false;
            settingData = false;
        }

        /// <summary>
        /// Переносит данные из объекта PortalConfig на панель
        /// </summary>
        private void SetData(PortalConfig node)
        {
            // A null node only blanks the fields; currentNode and dataChanged keep their previous
            // values.
            if (node == null)
            {
                Clear();
                return;
            }
            currentNode = node;
            // Each assignment below raises TextChanged, PasswordChanged, Checked or Unchecked
            // through the XAML styles. This flag makes OnDataChanged ignore them, and it must be
            // cleared before dataChanged is set below.
            settingData = true;

            NodeId.Text = node.NodeId;
            Url.Text = node.Url;
            Username.Text = node.Username;
            Password.Password = node.Password;
            LicenseKey.Text = node.LicenseKey;
            SendActive.IsChecked = node.SendActive;
            ReceiveActive.IsChecked = node.ReceiveActive;
            CheckQuota.IsChecked = node.QuotaCheck;
            ReceivePeriodMinutes.Text = node.ReceivePeriodMinutes.ToString();
            ReceiptCheckDepthHours.Text = node.ReceiptCheckDepthDays.ToString();
            UpdateDictonaries.IsChecked = node.DictonariesUpdate;
            DictonariesList.Text = node.DictonariesList;
            UseProxy.IsChecked = node.UseProxy;
            ProxyUrl.Text = node.ProxyUrl;
            ProxyUsername.Text = node.ProxyUserName;
            ProxyPassword.Password = node.ProxyPassword;

            ButtonDelete.Content = node.IsNew ? "Отменить создание" : "Удалить конфигурацию";
            ButtonDelete.HideElement(!node.IsNew);  // показать кнопку "Отменить создание" только для новой конфигурации

            settingData = false;
            dataChanged = currentNode.IsNew; // Для новой конфигурации Отмена должна быть доступна сразу
            UpdateButtons();
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Utils.IsDigitsRegex(e.Text);    //Проверяем, числовые ли данные
        }

        /// <summary>
        /// Возвращает данные сформированные в объект PortalConfig
        /// </summary>
        private PortalConfig GetNodeData()
        {
            PortalConfig res;
            // An existing node gets a fresh object so that OnDataChanged can compare the edits
            // with currentNode. A new node is filled in place, so currentNode itself takes the
            // panel values.
            if (currentNode.IsNew == false)
            {   // создаем новый объект, чтобы иметь возможность сравнить с текущим
                res = new PortalConfig {IsNew = false};
            }
            else
            {   // новый объект, используем текущий как шаблон
                res = currentNode;
            }

            res.NodeId = NodeId.Text;
            res.Url = Url.Text;
            res.Username = Username.Text.Trim();
            res.Password = Password.Password.Trim();
            res.LicenseKey = LicenseKey.Text.Trim();
            res.SendActive = SendActive.IsChecked == true;
            res.ReceiveActive = ReceiveActive.IsChecked == true;
            res.QuotaCheck = CheckQuota.IsChecked == true;
            // An empty or non-numeric field counts as 0; a zero period is refused on save.
            res.ReceivePeriodMinutes = int.TryParse(ReceivePeriodMinutes.Text, out var minutes) ? minutes : 0;
            // The field holds days while the stored value is in hours, so the entry is multiplied
            // by 24; for example, 3 days becomes 72 hours.
            res.ReceiptCheckDepthHours = (int.TryParse(ReceiptCheckDepthHours.Text, out var days) ? days : 0) * 24;
            res.DictonariesUpdate = UpdateDictonaries.IsChecked == true;
            res.DictonariesList = DictonariesList.Text.Trim();
            res.UseProxy = UseProxy.IsChecked == true;
            res.ProxyUrl = ProxyUrl.Text.Trim();
            res.ProxyUserName = ProxyUsername.Text.Trim();
            res.ProxyPassword = ProxyPassword.Password.Trim();

            return res;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            PortalConfig fromPanel = GetNodeData();
            if (!fromPanel.IsValidAndInfo())
                return;

            // Two results come back: dbResult reports a database failure and res reports whether the
            // config may be saved. The database failure is checked first.
            Result res = DbWorker.CheckPortalConfigCanBeSaved(fromPanel, out Result dbResult);
            if (dbResult.IsError("Ошибка сохранения конфигурации"))
                return;
            if (res.IsError(fromPanel.IsNew
                    ? "Ошибка сохранения новой конфигурации"
                    : "Ошибка сохранения конфигурации"))
                return;

            DbWorker.SavePortalConfig(fromPanel, ref dbResult); // Сохранение конфигурации, проверка на ошибки выполнена выше
            if (dbResult.IsError("Ошибка сохранения конфигурации"))
                return;

            dataChanged = false;
            UpdateButtons();    // Отмечает кнопку сохранения жирным шрифтом, если были изменения
            // Runs only after a successful save, so the list is rebuilt with the saved NodeId
            // selected.
            App.AppWindow.SetComboBoxNodes(fromPanel.NodeId);  // обновить состав конфигураций и выбрать текущую
            AppWindow.ShowMessage($"Конфигурация {fromPanel} успешно сохранена.", "Сохранение конфигурации");
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            if (currentNode.IsNew)
            {
                if (!AppWindow.ShowQuestion("Отменить создание конфигурации?", "Отмена"))
                    return;
                dataChanged = false;    // чтобы Уйти без подтверждения
                App.AppWindow.SetPreviousNode();
                return;
            }

            if (!AppWindow.ShowQuestion("Вы действительно хотите удалить конфигурацию?\nБудут так же удалены принадлежащие ей правила и фильтры.",
                    "Удаление конфигурации", System.Drawing.SystemIcons.Warning))
                return;
            // Only a node that already exists reaches here, because new nodes return above without
            // touching the database.
            DbWorker.DeletePortalConfig(currentNode.NodeId, out Result dbResult);
            if (dbResult.IsOk)
            {
                AppWindow.ShowMessage($"Конфигурация '{currentNode}' успешно удалена", "Удаление конфигурации");
                dataChanged = false; // чтобы Уйти без подтверждения
                App.AppWindow.SetPreviousNode();
            }
            else
            {
                AppWindow.ShowError(dbResult.GetMessages(), "Ошибка удаления конфигурации");
            }
        }

        private void OnDicUpdateClick(object sender, RoutedEventArgs e)
        {
            // убрать лишние пробелы в строке
            if (DictonariesList.Text.Trim().Length < 1)
            {
                AppWindow.ShowError("Не заданы справочники для обновления", @"Ошибка обновления справочников");
                return;
            }
            // The list text is only checked for being non-blank and is not put in the request. The
            // node id comes from AppWindow.PConfig rather than currentNode, and it is null when no
            // config is loaded.
            DbWorker.SaveRequest(new Request {State = RequestState.New, Type = RequestType.Dictonaries, NodeId = AppWindow.PConfig?.NodeId}, out Result dbResult);
            if (!dbResult.IsOk)
            {
                AppWindow.ShowError(dbResult.Message, "Ошибка сохранения запроса на обновление справочников");
                return;
            }
            AppWindow.ShowMessage("Запрос на обновление справочников успешно создан.\r\nПроконтролировать результат выполнения можно в журнале.", "Сохранение запроса");
        }

        /// <summary>
        /// Проверка, можно ли покинуть эту панель и перейти к другой.
        /// Если панель не содержит данных, или данные не изменились, то переходит сразу.
        /// Иначе выводит диалог с запросом перехода
        /// </summary>
        public bool CanLeave()
        {
            // Returns true when nothing changed or when the user agrees to discard the edits.
            return !(dataChanged && !AppWindow.ShowQuestion("Покинуть форму без сохранения настроек?", "Настройки были изменены."));
        }

        // Устанавливает флаг dataChanged, если на панели есть изменения, 
        private void OnDataChanged(object sender, RoutedEventArgs e)
        {
            if (settingData)
                return;     // данные переносятся на панель, игнорируем события

            // Для новой конфигурации dataChanged должен быть true даже когда данные не изменены,
            // чтобы при уходе показать диалог Сохранения. Для существующей - сравнить с текущими
            dataChanged = currentNode.IsNew || GetNodeData().IsDifferent(currentNode); // сравнить с текущей конфигурацией
            UpdateButtons();
        }

        /// <summary>
        /// Отмечает кнопку сохранения жирным шрифтом, если были изменения
        /// </summary>
        private void UpdateButtons()
        {
            ButtonSave.FontWeight = dataChanged ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Required by IBaseDataPanel; this panel has no periodic work.
        /// </summary>
        public void OnTimer()
        {
        }

        private void ButtonCheckLicense_OnClick(object sender, RoutedEventArgs e)
        {
            // This uses the unsaved field values. The username is trimmed but the key is passed as
            // typed.
            LicenseInfo res = LicenseUtil.GetLicenseInfo(Username.Text.Trim(), LicenseKey.Text);
            AppWindow.ShowMessage(res.ToString(), "Проверка ключа лицензии",
                    res.IsOk ? System.Drawing.SystemIcons.Information : System.Drawing.SystemIcons.Error);
        }
    }
}
