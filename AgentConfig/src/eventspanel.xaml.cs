/*
 * Lists agent events from the database in a grid, filtered by event type, info text, date range
 * and current node. The button clicks, the type selection change and OnTimer all go through
 * Refresh. Refresh rebuilds the shared events list bound to the grid and then reselects the
 * previously selected event. When no configuration is loaded (AppWindow.PConfig is null), the
 * filter is reset and the grid emptied instead of querying.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Страница логов
    /// </summary>
    public partial class EventsPanel : UserControl, IBaseDataPanel
    {
        /// <summary>
        /// One shared "All" instance, because ClearFilter selects it by reference and it must be
        /// the same object that was added to the combo box.
        /// </summary>
        private static readonly EventTypeView EventTypeAll = new EventTypeView(EventType.All);
        /// <summary>
        /// This list is bound once as ItemsSource and then cleared and refilled in place. A List
        /// raises no change notifications, so each reload must be followed by Items.Refresh.
        /// </summary>
        private readonly List<AgentEvent> events = new List<AgentEvent>();
        public EventsPanel()
        {
            InitializeComponent();
            InitFilter();
            InitDataGrid();
        }

        private void InitFilter()
        {
            ComboBoxEventType.Items.Clear();
            ComboBoxEventType.Items.Add(EventTypeAll);
            ComboBoxEventType.Items.Add(new EventTypeView(EventType.Info));
            ComboBoxEventType.Items.Add(new EventTypeView(EventType.Error));
            ComboBoxEventType.Items.Add(new EventTypeView(EventType.Warning));
            ClearFilter();
        }

        private void ClearFilter()
        {
            ComboBoxEventType.SelectedItem = EventTypeAll;
            TextBoxInfo.Text = "";
            // In develop mode the start date defaults to one month back; otherwise both dates
            // default to today.
            DateFromFilter.SelectedDate = App.DevelopMode ? DateTime.Today.AddMonths(-1) : DateTime.Today;
            DateToFilter.SelectedDate = DateTime.Today;
        }


        private void InitDataGrid()
        {
            EventsDataGrid.RowHeaderWidth = 0;
            EventsDataGrid.ItemsSource = events;
            EventsDataGrid.MouseDoubleClick += DataGridOnMouseDoubleClick;
        }

        private void DataGridOnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AgentEvent evt = EventsDataGrid.GetSelectedObject<AgentEvent>();
            if (evt == null) return;
            // The dialog shows the node, the timestamp with seconds and, after a blank line, the
            // full info text, titled with the event type.
            AppWindow.ShowMessage(
                evt.NodeIdView + "\n" +
                Utils.Date2Str(evt.Date, "dd.MM.yyyy HH:mm:ss") + "\n\n" +
                evt.Info
                , evt.TypeStr, evt.GetEventIcon()
            );
        }

        public void Refresh()
        {
            if (AppWindow.PConfig == null)
            {
                ClearFilter();
                events.Clear();
                EventsDataGrid.Items.Refresh();
                return;
            }

            // The selection is captured before reloading, because the reload replaces every event
            // object in the list.
            AgentEvent selectEvent = EventsDataGrid.GetSelectedObject<AgentEvent>();
            EventsDataGrid.SelectedItems.Clear();

            UpdateEventsList();
            EventsDataGrid.Items.Refresh();

            if (selectEvent != null)
                SelectEvent(selectEvent);
            
            EventsDataGrid.UpdateLayout();
        }

        private void SelectEvent(AgentEvent event2Select)
        {
            foreach (var item in EventsDataGrid.Items)
            {
                // Matched by DbId rather than by reference, since the reloaded events are new
                // objects.
                if (item is AgentEvent agentEvent && event2Select.DbId == agentEvent.DbId)
                {
                    EventsDataGrid.SelectedItem = item;
                    EventsDataGrid.ScrollIntoView(item);
                    EventsDataGrid.FocusSelectedRow();
                    return;
                }
            }
        }

        private void UpdateEventsList()
        {
            EventsSqlFilter filter = new EventsSqlFilter
            {
                NodeId = AppWindow.PConfig?.NodeId,
                EventTypeFilter = ((EventTypeView)ComboBoxEventType.SelectedItem).Type,
                InfoFilter = TextBoxInfo.Text.Trim(),
                DateFrom = DateFromFilter.SelectedDate,
                DateTo = DateToFilter.SelectedDate
            };
            // Sorted by id in descending order, so the newest events come first.
            filter.AddOrder("tr_events.id", SqlOrderType.Desc);
            AppWindow.AddToTextEventsLog("Events filter: " + filter);

            // The list is emptied before the query, so a failed query leaves the grid empty rather
            // than showing stale rows.
            events.Clear();
            List<AgentEvent> evts = DbWorker.GetEventsList(filter, out var result);
            if (result.IsOk)
                events.AddRange(evts);
            else
                AppWindow.ShowError(result.Message, "Ошибка получения списка событий");
        }

        private void ButtonRefresh_OnClick(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void EventsPanel_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void ButtonFilter_OnClick(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void ButtonClearFilter_OnClick(object sender, RoutedEventArgs e)
        {
            ClearFilter();
            Refresh();
        }

        public bool CanLeave()
        {
            return true;
        }

        public void OnTimer()
        {
            // Each timer tick reloads the events with whatever filter values are currently
            // entered.
            Refresh();
        }

        private void ComboBoxEventType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh();
        }
    }
}
