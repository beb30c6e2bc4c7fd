/*
 * Runs the main window, which lets the user pick the main or test node configuration, browse four
 * data panels in tabs, and watch the service state and server quota. On load it starts reading the
 * database config and logging in. Only a successful result subscribes the node and tab handlers,
 * fills the node list and starts the application timer; a failure shuts the application down.
 * Node, tab and panel state live in static fields shared by all handlers. Every switch of node or
 * tab, menu exit and window close first asks the current panel whether it can be left.
 */
using AgentCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AgentConfig
{
  public partial class AppWindow : Window
  {
    /// <summary>
    /// The event log is built in code and placed into TextLogPanel on load; it is static so the
    /// static AddToTextEventsLog can write to it.
    /// </summary>
    private static readonly TextBlock TextEventsLog = new TextBlock();
    private static readonly ScrollViewer TextLogScroll = new ScrollViewer();

    /// <summary>
    /// CantLeavePanel treats a null panel as free to leave.
    /// </summary>
    private static IBaseDataPanel CurrentPanel = null;
    private static TabItem CurrentTab = null;

    /// <summary>
    /// The node that was active before the last accepted change; SetPreviousNode rebuilds the list
    /// and reselects it by id.
    /// </summary>
    private static PNode PrevActiveNode = null;
    private static PNode ActivePNode = null;
    /// <summary>
    /// These are the two fixed list entries. SetComboBoxNodes only replaces their Config, so the
    /// same objects survive list reloads and equality checks against them keep working.
    /// </summary>
    private static readonly PNode MainPNode = new PNode("Основная");
    private static readonly PNode TestPNode = new PNode("Тестовая");

    /// <summary>
    /// This is null while no node is active, and tab switches then skip Refresh.
    /// </summary>
    public static PortalConfig PConfig => ActivePNode?.Config;

    /// <summary>
    /// MinValue makes the first timer tick after a tab is set run the service check at once.
    /// </summary>
    private static DateTime NextServiceCheckTime = DateTime.MinValue;

    private static readonly System.Windows.Media.Brush BrushDarkRed =
      new BrushConverter().ConvertFromString("#FFDD0000") as System.Windows.Media.Brush;

    public AppWindow()
    {
      InitializeComponent();
      Style = (Style)FindResource(typeof(Window));
    }

    /// <summary>
    /// This is the callback for ReadDbConfig. On success the message goes to the event log and work
    /// starts; on failure it is logged, shown, and the application shuts down.
    /// </summary>
    private void ReadConfigAndLoginProcessFinished(bool result, string message)
    {
      if (result)
      {
        AddToTextEventsLog(message);
        StartWork();
      }
      else
      {
        AnLogger.Error(false, message);
        ShowError(message, "Ошибка запуска ValneVio");
        Application.Current.Shutdown();
      }
    }

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
      App.AppWindow = this;
      TextLogPanel.Child = TextLogScroll;
      TextLogScroll.Content = TextEventsLog;
      TextLogPanel.Visibility = Visibility.Collapsed; // Спрячем окно событий

      // Чтение конфига БД ПРМ или вывод окна его настройки и одновременный вход
      App.ReadDbConfig(ReadConfigAndLoginProcessFinished);

      TabJournal.Content = new EventsPanel();
      TabMessages.Content = new MessagesPanel();
      TabNodeSettings.Content = new NodePanel();
      TabRules.Content = new RulesPanel();

      // Setting CurrentTab and CurrentPanel together with the selection gives the leave check and
      // the timer a panel to use.
      SetActiveTab(TabMessages);
    }

    private void SetActiveTab(TabItem aTab)
    {
      CurrentTab = aTab;
      // This is a hard cast, so the tab content must implement IBaseDataPanel.
      CurrentPanel = (IBaseDataPanel)CurrentTab.Content;
      MainTabControl.SelectedItem = CurrentTab;
    }

    private void StartWork()
    {
      // The handler is subscribed before the list is filled, so the initial selection runs the
      // node change handler and sets ActivePNode.
      ComboBoxNodes.SelectionChanged += ComboBoxNodes_OnSelectionChanged;
      SetComboBoxNodes(DbWorker.Config.NodeId);

      // Tab changes are caught through the items view's CurrentChanging, which can be cancelled,
      // so a panel can refuse to be left.
      MainTabControl.Items.CurrentChanging += TabControl_Changing;

      App.StartTimer();
    }

    public void OnCreateNewConfig()
    {
      // Index 0 is MainPNode, added first by SetComboBoxNodes; selecting it runs the node change
      // handler.
      ComboBoxNodes.SelectedIndex = 0;
    }

    /// <summary>
    /// Zero configs give null and one gives that config. Two or more open a dialog to choose one,
    /// for example three main configs lead to one kept and up to two offered for deletion.
    /// </summary>
    private static PortalConfig GetOneConfig(List<PortalConfig> nodes)
    {
      if (nodes.Count < 2)
        return nodes.Count == 1 ? nodes[0] : null;

      var panel = new NodeSelectPanel();
      var dlg = new BaseDialog("Выберите одну конфигурацию", panel, false);
      // Cancelling the dialog keeps the first config found and deletes nothing.
      if (!dlg.Perform(nodes, "Обнаружено более одной конфигурации с одинаковым адресом подключения. Во избежание " +
                              "ошибок в работе небоходимо оставить одну.", null))
        return nodes[0];

      var selectedNode = (PortalConfig)panel.GetData();
      // Each other config is deleted only after its own confirmation. The first failed deletion
      // stops the loop, and the chosen config is returned in either case.
      if (panel.DeleteOthers)
        foreach (var node in nodes.Where(node => !node.Equals(selectedNode)))
          if (ShowQuestion("Удалить конфигурацию " + node + "?", "Удаление конфигурации"))
          {
            DbWorker.DeletePortalConfig(node.NodeId, out var res);
            if (!res.IsOk)
            {
              AnLogger.Error(false, "Ошибка удаления конфигурации: " + res.GetMessages());
              ShowError(res.GetMessages(), "Ошибка удаления конфигурации");
              break;
            }
          }

      return selectedNode;
    }

    // Выбрать узел в ComboBoxNodes
    private bool SelectNode(string nodeId)
    {
      // Entries without a Config are skipped, so a node with no configuration can't be found by
      // id.
      foreach (var item in ComboBoxNodes.Items)
        if (item is PNode node && node.Config != null)
          if (node.Config.NodeId.Equals(nodeId))
          {
            // This fires the node change handler, which may put the old node back if the panel
            // refuses to be left; the next line reads back what is actually selected.
            ComboBoxNodes.SelectedItem = item;
            ActivePNode = ComboBoxNodes.SelectedItem as PNode; // остаётся прежним, если выбор отменён
            return true;
          }

      return false;
    }

    public void SetComboBoxNodes(string nodeId)
    {
      // Clearing drops the selection, and the change handler ignores a null item.
      ComboBoxNodes.Items.Clear();

      var list = DbWorker.GetNodesList(out var res);
      if (!res.IsOk)
      {
        ShowError(res + "", "Ошибка получения списка конфигураций");
        // After a failed load no node is active, so PConfig becomes null.
        ActivePNode = PrevActiveNode = null;
        ComboBoxNodes.SelectedIndex = -1;
        return;
      }

      // Each kind goes through GetOneConfig, which may show a dialog and delete duplicates when
      // several configs share that kind.
      MainPNode.Config = GetOneConfig(list.FindAll(n => n.IsMain));
      TestPNode.Config = GetOneConfig(list.FindAll(n => n.IsTest));

      ComboBoxNodes.Items.Add(MainPNode);
      ComboBoxNodes.Items.Add(TestPNode);

      // When nodeId is not found, the main node is chosen unless only the test node has a config.
      // For example, no main config with a test config selects TestPNode, and no config at all
      // selects MainPNode.
      if (!SelectNode(nodeId))
        ComboBoxNodes.SelectedItem = MainPNode.Config == null && TestPNode.Config != null ? TestPNode : MainPNode;
    }

    /// <summary>
    /// With no previous config, nodeId is null and the fallback selection of SetComboBoxNodes
    /// applies.
    /// </summary>
    public void SetPreviousNode() => SetComboBoxNodes(PrevActiveNode?.Config?.NodeId);

    private static bool CantLeavePanel() => CurrentPanel != null && !CurrentPanel.CanLeave();

    private void TabControl_Changing(object sender, CurrentChangingEventArgs e)
    {
      if (!e.IsCancelable)
        return;

      // Nothing is done when the selection is not a tab or is still the current tab, as after the
      // revert below sets it back.
      if (!(MainTabControl.SelectedItem is TabItem tab) || tab == CurrentTab)
        return;

      AddToTextEventsLog("new tab =" + tab + " old tab=" + CurrentTab);
      if (CurrentTab != null && CantLeavePanel())
      {
        e.Cancel = true; // возврат в ту же вкладку
        MainTabControl.SelectedItem = CurrentTab;
        MainTabControl.Focus();
      }
      else
      {
        CurrentTab = tab;
        if (CurrentTab.Content is IBaseDataPanel panel)
        {
          CurrentPanel = panel;
          // Refresh is skipped while no node config is active.
          if (PConfig != null)
            CurrentPanel.Refresh();
        }
      }
    }

    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectionChanged bubbles up from selectors inside the tabs, so only the tab control's own
      // events update the title.
      if (!MainTabControl.Equals(e.OriginalSource))
        return;

      if (MainTabControl.SelectedItem is TabItem tab)
        ShowTitleMessage(tab.Header.ToString());
    }

    private void OnMenuExit(object sender, RoutedEventArgs e)
    {
      if (!CantLeavePanel())
        Application.Current.Shutdown();
    }

    private void OnMenuDbConnect(object sender, RoutedEventArgs e)
    {
      // On a null result nothing changes; otherwise the node list is rebuilt for the new database
      // config and its node id.
      var dbConfig = App.SetupDbConfig(DbWorker.Config);
      if (dbConfig != null)
      {
        DbWorker.SetConfig(dbConfig);
        SetComboBoxNodes(dbConfig.NodeId);
        CurrentPanel?.Refresh();
      }
    }

    public static void ShowMessage(string message, string caption, Icon icon = null) => NotifyBox.Show(caption, message,
      MessageBoxButton.OK, icon ?? SystemIcons.Information);

    /// <summary>
    /// Returns true only for Yes; a closed box or No gives false.
    /// </summary>
    public static bool ShowQuestion(string message, string caption, Icon icon = null) => MessageBoxResult.Yes ==
      NotifyBox.Show(caption, message, MessageBoxButton.YesNo, icon ?? SystemIcons.Question);

    public static void ShowError(string message, string caption) => NotifyBox.Show(caption, message,
      MessageBoxButton.OK, SystemIcons.Error);

    private void ShowTitleMessage(string str) => Title = "ValneVio [" + str + "]";

    public static void AddToTextEventsLog(string text)
    {
      TextEventsLog.Text += Utils.Date2Str(DateTime.Now, "dd.MM.yyyy HH:mm:ss") + ": " + text + "\n";
      TextLogScroll.ScrollToBottom();
    }

    /// <summary>
    /// Runs on each App timer tick. The clock label always updates. Service state, quota and the
    /// panel's own timer run only after a tab is set and once NextServiceCheckTime has passed,
    /// which CheckServiceRunning moves 30 seconds ahead, so the timer runs them at most every 30
    /// seconds.
    /// </summary>
    public void OnTimer()
    {
      LabelTime.Content = Utils.Date2Str(DateTime.Now, "dd.MM.yyyy HH:mm:ss");
      if (CurrentTab == null)
        return;

      if (NextServiceCheckTime > DateTime.Now)
        return;

      CheckServiceRunning();
      UpdateQuotaInfo();
      CurrentPanel.OnTimer();
    }

    /// <summary>
    /// Without an active node there is no data to show. The label turns red when free space is
    /// below 10 or the data is more than a day old.
    /// </summary>
    private void UpdateQuotaInfo()
    {
      if (ActivePNode?.Config == null)
      {
        QuotaPanel.Content = "Нет данных";
        return;
      }

      // A failed read is logged, shown and then treated like missing data.
      var q = DbWorker.GetQuotaInfo(ActivePNode.Config.NodeId, out var res);
      if (!res.IsOk)
      {
        var s = "Ошибка получения информации о свободном месте на Portal5: " + res.GetMessages();
        AnLogger.Error(false, s);
        AddToTextEventsLog(s);
        ShowError(res + "", "Ошибка получения информации о свободном месте на Portal5");
        q = null;
      }

      if (q == null)
      {
        QuotaPanel.Content = "Нет данных";
        return;
      }

      // For example, a Ts from 25 hours ago makes updatesOld true, which adds the warning to the
      // tooltip and turns the text red.
      var updatesOld = q.Ts < DateTime.Now.AddDays(-1);
      var errorStr = updatesOld ? "Информация получена более суток назад.\nПроверьте настройки конфигурации " +
                                  "и работу сервиса.\n" : "";
      QuotaPanel.Content = string.Format("Место на сервере: {0}", q);
      // Free space in the tooltip is TotalQuota minus UsedQuota, computed apart from the FreeSpace
      // value that decides the colour.
      QuotaPanel.ToolTip = errorStr + "Всего: " + FileUtils.GetFileSizeString(q.TotalQuota) + "\n" +
                           "Свободно: " + FileUtils.GetFileSizeString(q.TotalQuota - q.UsedQuota) + "\n" +
                           "Размер сообщения: " + FileUtils.GetFileSizeString(q.MessageSize);
      QuotaPanel.Foreground = q.FreeSpace < 10L | updatesOld ? BrushDarkRed : System.Windows.Media.Brushes.Black;
    }

    private void CheckServiceRunning()
    {
      var isRunning = false;
      // The time is moved ahead before the check, so a failed check also waits 30 seconds, and a
      // click on the status area postpones the timer's next check.
      NextServiceCheckTime = DateTime.Now.AddSeconds(30); // до следующей проверки
      AddToTextEventsLog("Проверка состояния сервиса, следующая проверка: " +
        Utils.Date2Str(NextServiceCheckTime, "dd.MM.yyyy HH:mm:ss"));
      var ts = DbWorker.GetLiveTs(out var res); // время обновления состояния сервиса
      if (!res.IsOk)
      {
        var s = "Ошибка получения состояния сервиса: " + res.GetMessages();
        AnLogger.Error(false, s);
        AddToTextEventsLog(s);
        ShowError(res + "", "Ошибка получения состояния сервиса");
      }
      else
        isRunning = ts.AddSeconds(60) > DateTime.Now;

      // The update time is added only when ts is not MinValue.
      var toolTip = "Сервис " + (!isRunning ? "не " : "") + "работает.\n" +
        (ts != DateTime.MinValue ? "Статус обновлен " + Utils.Date2SmartStr(ts, "в ") : "");
      ServiceStatePanel.ToolTip = toolTip;

      ServiceRunning.HideElement(!isRunning);
      ServiceStopped.HideElement(isRunning);
    }

    /// <summary>
    /// Restores the selection to ActivePNode with the handler detached, so the restore doesn't run
    /// the leave check or log a change again.
    /// </summary>
    private void ReturnBack()
    {
      AddToTextEventsLog("ComboBoxNodes: go back to " + ActivePNode);
      ComboBoxNodes.SelectionChanged -= ComboBoxNodes_OnSelectionChanged;
      ComboBoxNodes.SelectedItem = ActivePNode;
      ComboBoxNodes.Focus();
      ComboBoxNodes.SelectionChanged += ComboBoxNodes_OnSelectionChanged;
    }

    private void ComboBoxNodes_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      AddToTextEventsLog("ComboBoxNodes: " + ComboBoxNodes.SelectedItem);
      // Leaving is checked only for a change to another node, so clearing the list or selecting
      // the same node again asks nothing; a refused change puts the old node back.
      if (!(ComboBoxNodes.SelectedItem is PNode node) || node.Equals(ActivePNode))
        return;

      if (ActivePNode != null && CantLeavePanel()) // если не подтверждён выход, то вернёмся к предыдущей ноде
      {
        ReturnBack();
        return;
      }

      // PrevActiveNode is kept for SetPreviousNode.
      PrevActiveNode = ActivePNode;
      ActivePNode = node;

      if (node.Config != null)
        DbWorker.Config.NodeId = node.Config.NodeId;
      else
      {
        // A node without a config gets a new config marked IsNew, with a fixed id and address for
        // its kind, and the settings tab is opened to fill it in.
        AppWindow.ShowMessage("Насторойте конфигурацию подключения к Portal5", "Конфигурация еще не настроена");
        node.Config = new PortalConfig
        {
          IsNew = true,
          NodeId = node.Equals(MainPNode) ? "MainNode" : "TestNode",
          Url = node.Equals(MainPNode) ? "https://portal5.cbr.ru/back/rapi2" : "https://portal5test.cbr.ru/back/rapi2"
        };
        MainTabControl.SelectedItem = TabNodeSettings;
      }

      RefreshData();
    }

    private void RefreshData()
    {
      AddToTextEventsLog("Refreshing " + CurrentPanel);
      UpdateQuotaInfo();
      CurrentPanel?.Refresh();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // Closing is cancelled while the current panel refuses to be left.
      if (CantLeavePanel())
        e.Cancel = true;
    }

    private void OnShowEvents(object sender, MouseButtonEventArgs e) => ShowEvents();

    /// <summary>
    /// With no argument this toggles the event log between collapsed and visible; a given value
    /// sets it directly.
    /// </summary>
    public void ShowEvents(Visibility? newVis = null) => TextLogPanel.Visibility = newVis ??
        (TextLogPanel.Visibility != Visibility.Collapsed ? Visibility.Collapsed : Visibility.Visible);

    private void OnCheckServiceClick(object sender, MouseButtonEventArgs e) => CheckServiceRunning();

    /// <summary>
    /// The license part is empty when no node is active.
    /// </summary>
    private void OnMenuAbout(object sender, RoutedEventArgs e) => ShowMessage(
      string.Format("{0} версия {1}\n\n{2} ", "ValneVio", Commons.Version, PConfig?.LicenseInfo),
      "О ValneVio");

    private void OnTimeClick(object sender, MouseButtonEventArgs e) { }
  }
}
