/*
 * Shows inbound or outbound messages in a filtered grid and lets the user view them, delete them,
 * or record requests about them. Refresh is the hub: the filter buttons, the direction combo, the
 * timer and successful deletes all call it. It reloads the shared messages list from DbWorker
 * through GetMessagesList, using the current filter controls, then refreshes the grid, restores
 * the previous selection and shows or hides the inbox-only buttons. The grid is bound to that one
 * list, so the list is cleared and refilled in place rather than replaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AgentCore;

// ReSharper disable PossibleNullReferenceException

namespace AgentConfig;

public partial class MessagesPanel : IBaseDataPanel
{
    /// <summary>
    /// Bound once as the grid's ItemsSource; a plain List raises no change notifications, so every
    /// change to it is followed by MessagesDataGrid.Items.Refresh.
    /// </summary>
    readonly List<Message> messages = new List<Message>();

    public MessagesPanel()
    {
        InitializeComponent();
        InitFilter();
        InitDataGrid();
    }

    void InitFilter()
    {
        ComboBoxIoType.Items.Clear();
        ComboBoxIoType.Items.Add(new IoTypeView(IoType.In));
        ComboBoxIoType.Items.Add(new IoTypeView(IoType.Out));
        // The combo must already hold its two items here, because ClearFilter selects index 0 (In)
        // and GetCurrentIoType casts SelectedItem, which would fail on an empty combo.
        ClearFilter();
    }

    void ClearFilter()
    {
        ComboBoxIoType.SelectedIndex = 0;
        TextBoxInfo.Text = "";
        // The default range runs from one month before today through today, or twelve months
        // before today in develop mode.
        DateFromFilter.SelectedDate = DateTime.Today.AddMonths(App.DevelopMode ? -12 : -1);
        DateToFilter.SelectedDate = DateTime.Today;
    }

    void InitDataGrid()
    {
        MessagesDataGrid.RowHeaderWidth = 0;
        MessagesDataGrid.ItemsSource = messages;
        MessagesDataGrid.MouseDoubleClick += MessagesDataGridOnMouseDoubleClick;
    }

    void MessagesDataGridOnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // An empty selection makes ShowMsgViewDialog return false, so no refresh happens.
        if (ShowMsgViewDialog(MessagesDataGrid.GetSelectedObject<Message>()))
            Refresh();
    }

    static bool ShowMsgViewDialog(Message message)
    {
        if (message == null)
            return false;
        // A read-only viewer: OK is hidden and Cancel is relabelled and made default, so Enter
        // closes it; the caller refreshes only when Perform returns true.
        return new BaseDialog(
                (message.IsInbox ? "Входящее" : "Исходящее") + " сообщение", // title
                new MessagePanel(), false)
            {
                ButtonOk = { Visibility = Visibility.Collapsed },
                ButtonCancel = { Content = "Закрыть", IsDefault = true }
            }
            .Perform(message);
    }

    public void Refresh()
    {
        // With no config loaded there is no node to query, so the panel resets its filter and
        // empties the grid instead.
        if (AppWindow.PConfig == null)
        {
            ClearFilter();
            messages.Clear();
            MessagesDataGrid.Items.Refresh();
            return;
        }

        // The selection is remembered before the reload because the list is refilled with new
        // objects; SelectMessage later finds the match by DbId.
        var message2Select = MessagesDataGrid.GetSelectedObject<Message>();
        MessagesDataGrid.SelectedItems.Clear();

        GetMessagesList();
        MessagesDataGrid.Items.Refresh();

        if (message2Select != null)
            SelectMessage(message2Select);

        // Applying rules and downloading only apply to incoming messages, so those buttons are
        // hidden for outgoing ones.
        var isInbox = IoType.In == GetCurrentIoType();
        UserControlExtension.HideElement(ButtonUseRules, !isInbox);
        UserControlExtension.HideElement(ButtonDownload, !isInbox);
    }

    void SelectMessage(Message message2Select)
    {
        var isInbox = IoType.In == GetCurrentIoType();
        // If the remembered message's direction no longer matches the filter, for example after
        // switching from In to Out, it cannot be in the grid and the search is skipped.
        if (message2Select.IsInbox != isInbox)
            return;
        foreach (var item in MessagesDataGrid.Items)
            if (item is Message message && message.DbId == message2Select.DbId)
            {
                MessagesDataGrid.SelectedItem = item;
                MessagesDataGrid.ScrollIntoView(item);
                MessagesDataGrid.FocusSelectedRow();
                return;
            }
    }

    IoType GetCurrentIoType()
    {
        return ((IoTypeView)ComboBoxIoType.SelectedItem).Type;
    }

    void GetMessagesList()
    {
        var filter = new MessagesSqlFilter
        {
            NodeId = AppWindow.PConfig?.NodeId,
            SqlInterval = new SqlFilterInterval(1000),
            IoTypeFilter = GetCurrentIoType(),
            InfoFilter = TextBoxInfo.Text.Trim(),
            DateFrom = DateFromFilter.SelectedDate,
            DateTo = DateToFilter.SelectedDate,
        };
        // Newest messages come first.
        filter.AddOrder("date_msg", SqlOrderType.Desc);

        AppWindow.AddToTextEventsLog("Messages filter: " + filter);

        // The list is cleared before the query, so a failed query leaves the grid empty and shows
        // an error.
        messages.Clear();
        var msgList = DbWorker.GetMessagesList(filter, true, out var result);
        if (result.IsOk)
        {
            messages.AddRange(msgList);
        }
        else
        {
            AppWindow.ShowError(result.Message, "Ошибка получения списка сообщений");
        }
    }

    void ButtonRefresh_OnClick(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    void ButtonFilter_OnClick(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    void ButtonClearFilter_OnClick(object sender, RoutedEventArgs e)
    {
        ClearFilter();
        Refresh();
    }

    void ComboBoxIoType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    public bool CanLeave()
    {
        return true;
    }

    /// <summary>
    /// Each timer tick reruns the full query and keeps the current selection.
    /// </summary>
    public void OnTimer()
    {
        Refresh();
    }

    void ButtonDownload_OnClick(object sender, RoutedEventArgs e)
    {
        var panel = new DownloadMessagesPanel();
        var dialog = new BaseDialog("Выберите период для загрузки сообщений", panel);
        if (!dialog.Perform())
            return;
        // Nothing is downloaded here: a LoadMessages request holding the chosen period is saved
        // with state NeedInsert, and there is no refresh afterwards.
        DbWorker.SaveRequest(new Request
            {
                State = RequestState.NeedInsert,
                Type = RequestType.LoadMessages,
                NodeId = AppWindow.PConfig?.NodeId,
                Param = panel.GetData()
            }, out var result);

        if (!result.IsOk)
        {
            AppWindow.ShowError(result.Message, "Ошибка сохранения запроса на загрузку сообщений");
        }
    }

    void ButtonUseRules_OnClick(object sender, RoutedEventArgs e)
    {
        var selectedMessages = MessagesDataGrid.SelectedItems;
        if (selectedMessages.Count == 0)
        {
            AppWindow.ShowMessage("Выберите сообщения для применения правил", "Не выбрано ни одно сообщение");
            return;
        }

        // Builds a comma-separated list of message Ids and drops the trailing comma, so Ids 5 and
        // 9 give "5,9". The list is only displayed.
        var sb = new StringBuilder();
        foreach (var item in selectedMessages)
            if (item is Message message)
            {
                sb.Append(message.Id);
                sb.Append(',');
            }

        if (sb.Length > 0)
            sb.Remove(sb.Length - 1, 1);
        AppWindow.ShowMessage(sb.ToString(), "Правила будут применены к сообщениям");
    }

    void ButtonDeleteByPeriod_OnClick(object sender, RoutedEventArgs e)
    {
        var panelDelete = new DeleteMessagesPanel();
        var dialog = new BaseDialog("Удаление сообщений за период", panelDelete);
        // The confirmation text passed to Perform warns that the deletion cannot be undone and
        // that some messages may stay on the remote side.
        if (!dialog.Perform(null, "Внимание! Необратимая операция!\n\n" +
                                  "Часть сообщений может быть не удалена с Portal5"))
            return;

        var dataPeriod = (DatePeriod)panelDelete.GetData();

        var messages2Delete = new Messages2Delete
        {
            NodeId = AppWindow.PConfig?.NodeId,
            Inbox = panelDelete.DeleteInbox,
            Outbox = panelDelete.DeleteOutbox,
            DateFrom = dataPeriod.MinDateTime,
            DateTo = dataPeriod.MaxDateTime,
            DeleteFiles = panelDelete.DeleteFromDb,
            DeleteFromPortal = panelDelete.DeleteFromPortal,
        };

        const string title = "Удаление сообщений";
        // The question lists the chosen targets: remote only, database only, or both joined by
        // "and". If neither is chosen, only the period and a question mark remain.
        var question = "Вы действительно хотите удалить сообщения за период\n" +
                       Utils.GetDatePeriodString(messages2Delete.DateFrom, messages2Delete.DateTo) + "\n" +
                       (messages2Delete.DeleteFromPortal ? " с Portal5" : "") +
                       (messages2Delete.DeleteFromPortal && messages2Delete.DeleteFiles ? " и" : "") +
                       (messages2Delete.DeleteFiles ? " из базы данных" : "") + "?";
        if (!AppWindow.ShowQuestion(question, title, SystemIcons.Warning))
            return;

        // This result is reused and passed by ref to DeleteMessages, so a database-only deletion
        // starts from a fresh Result.
        var result = new Result();
        if (panelDelete.DeleteFromPortal)
        {
            DbWorker.SaveRequest(new Request
            {
                State = RequestState.NeedInsert,
                Type = RequestType.DeleteMessages,
                NodeId = AppWindow.PConfig?.NodeId,
                Param = messages2Delete
            }, out result);

            if (!result.IsOk)
            {
                AppWindow.ShowError(result.Message, "Ошибка сохранения запроса на удаление сообщений с Portal5");
            }
        }

        // A remote-only deletion ends here with no refresh, since the local rows are unchanged.
        if (!panelDelete.DeleteFromDb)
            return;

        DbWorker.DeleteMessages(messages2Delete, true, ref result);

        if (!result.IsOk)
        {
            AppWindow.ShowError(result.Message, "Ошибка удаления сообщений из БД");
        }
        else
        {
            Refresh();
        }
    }

    void ButtonDeleteMessages_OnClick(object sender, RoutedEventArgs e)
    {
        var selectedMessages = MessagesDataGrid.SelectedItems;
        if (selectedMessages.Count == 0)
        {
            AppWindow.ShowMessage("Выберите сообщения для удаления из БД", "Не выбрано ни одно сообщение");
            return;
        }

        const string title = "Удаление сообщений из БД";
        var question = "Вы действительно хотите удалить из базы данных\n" +
                       $"выбранные сообщения ({selectedMessages.Count} шт.)?";
        if (!AppWindow.ShowQuestion(question, title, SystemIcons.Warning))
            return;

        // The selection is copied into a typed list and non-Message items are skipped before the
        // rows are deleted.
        var collection = new List<Message>();
        foreach (var item in selectedMessages)
            if (item is Message message)
            {
                collection.Add(message);
            }

        DbWorker.DeleteMessages(collection, true, false, out var result);
        if (!result.IsOk)
        {
            AppWindow.ShowError(result.Message, "Ошибка удаления сообщений из БД");
        }
        else
        {
            // The grid is reloaded only after a successful delete; on failure it keeps showing the
            // rows that were selected.
            Refresh();
        }
    }
}
