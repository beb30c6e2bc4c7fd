/*
 * Extension methods and small list-item classes shared by the configuration UI. They cover
 * visibility and visual-tree helpers, DataGrid selection helpers, showing a failed Result or an
 * invalid PortalConfig through AppWindow.ShowError, and picking a system icon for an event.
 * EventTypeView and IoTypeView wrap enum values, so combo boxes show readable text through
 * ToString while the code reads back the Type.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AgentCore;

namespace AgentConfig
{
    public static class UserControlExtension
    {
        public static void HideElement(this UIElement element, bool hide)
        {
            // Collapsed is used rather than Hidden, so a hidden element also gives up its layout
            // space.
            element.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order: each match is yielded before its own
        /// descendants, and matches nested inside a match are returned too. A null parent yields
        /// nothing. Because the method is an iterator, the walk runs lazily while the caller
        /// enumerates.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    yield return t;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        public static T GetSelectedObject<T>(this DataGrid grid) where T : class
        {
            // Returns null both when nothing is selected and when the selected item is of another
            // type.
            return grid.SelectedItem as T;
        }

        public static void FocusSelectedRow(this DataGrid grid)
        {
            if (grid.SelectedItem == null) return;
            // UpdateLayout makes the grid generate row containers first. For a row that has not
            // been realised, ContainerFromItem returns null and no focus is set.
            grid.UpdateLayout();
            (grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem) as DataGridRow)?.Focus();
        }

        public static void SetBaseDialogTitle(this UserControl control, string title)
        {
            // Does nothing when the control is not hosted in a BaseDialog, for example before it
            // is loaded into a window.
            if (Window.GetWindow(control) is BaseDialog dialog)
                dialog.Title = title;
        }

        /// <summary>
        /// Ошибка результата показывается с заголовком caption
        /// </summary>
        public static bool IsError(this Result result, string caption)
        {
            // Returns true after showing the error, so callers can write `if
            // (result.IsError(caption)) return;`. An OK result shows nothing.
            if (result.IsOk) return false;
            AppWindow.ShowError(result.GetMessages(), caption);
            return true;
        }

        /// <summary>
        /// Проверка заполнения конфигурации; ошибка показывается
        /// </summary>
        public static bool IsValidAndInfo(this PortalConfig config)
        {
            // The checks run in order and only the first failure is shown. For example, a valid
            // NodeId with an empty Url and an empty Username reports only the missing address.
            string error = null;
            if (!Utils.IsNodeIdChars(config.NodeId))
                error = "Код конфигурации должен состоять из латинских букв, цифр и '_'";
            else if (string.IsNullOrWhiteSpace(config.Url))
                error = "Не задан адрес Portal5";
            else if (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.Password))
                error = "Не заданы имя пользователя и пароль Portal5";
            else if (config.ReceivePeriodMinutes < 1)
                error = "Период приема должен быть не меньше минуты";
            else if (config.UseProxy && string.IsNullOrWhiteSpace(config.ProxyUrl))
                error = "Не задан адрес прокси-сервера";
            if (error == null) return true;
            AppWindow.ShowError(error, "Некорректная конфигурация");
            return false;
        }

        public static Icon GetEventIcon(this AgentEvent agentEvent)
        {
            // Only Error and Warn get their own icons. Every other type, including All, gets the
            // information icon.
            switch (agentEvent.Type)
            {
                case EventType.Error: return SystemIcons.Error;
                case EventType.Warn: return SystemIcons.Warning;
                default: return SystemIcons.Information;
            }
        }
    }

    /// <summary>
    /// Элемент списка типов событий
    /// </summary>
    public class EventTypeView
    {
        public EventType Type { get; }

        public EventTypeView(EventType type)
        {
            Type = type;
        }

        /// <summary>
        /// The All pseudo-type is labelled here. Every other type borrows AgentEvent.TypeStr
        /// through a temporary instance.
        /// </summary>
        public override string ToString() => Type == EventType.All ? "Все" : new AgentEvent { Type = Type }.TypeStr;
    }

    /// <summary>
    /// Элемент списка направлений сообщений
    /// </summary>
    public class IoTypeView
    {
        public IoType Type { get; }

        public IoTypeView(IoType type)
        {
            Type = type;
        }

        /// <summary>
        /// Any value other than In is shown as outgoing.
        /// </summary>
        public override string ToString() => Type == IoType.In ? "Входящие" : "Исходящие";
    }
}
