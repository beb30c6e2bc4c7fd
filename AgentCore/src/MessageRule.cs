/*
 * Defines rules for processing incoming messages. A rule holds a list of filters, all of which
 * must match, and a list of actions, each with a string parameter. Fits tests the filters against
 * a message's task name and title. Clone produces an independent copy whose filter and action
 * lists can be edited without touching the original. Enum aliases let alternative key names map to
 * the same stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentCore
{
    public enum FilterKey
    {
        Taskname,
        Subject
    }

    /// <summary>
    /// Действия правила: Save (Load) - загрузить файлы сообщения, SavePath (Copy) - загрузить и скопировать в пути
    /// </summary>
    public enum ActionKey
    {
        /// <summary>
        /// Load and Save are both 0; Copy and SavePath are both 1.
        /// </summary>
        Load,
        Save = Load,
        Copy,
        SavePath = Copy
    }

    public class MsgFilter
    {
        public FilterKey Key { get; set; }
        public string Param { get; set; }

        public MsgFilter() { }

        public MsgFilter(FilterKey key, string param)
        {
            Key = key;
            Param = param;
        }
    }

    public class MsgAction
    {
        public ActionKey Key { get; set; }
        public string Param { get; set; }

        public MsgAction() { }

        public MsgAction(ActionKey key, string param)
        {
            Key = key;
            Param = param;
        }
    }

    public class MsgFilters
    {
        public List<MsgFilter> List { get; set; } = new List<MsgFilter>();
    }

    public class MsgActions
    {
        public List<MsgAction> List { get; set; } = new List<MsgAction>();
    }

    /// <summary>
    /// Правило обработки входящих сообщений (tr_rules)
    /// </summary>
    public class MessageRule : ICloneable
    {
        public int DbId { get; set; }
        public string NodeId { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
        public bool IsActive { get; set; } = true;
        public string Kind { get; set; }
        public MsgFilters Filters { get; set; } = new MsgFilters();
        public MsgActions Actions { get; set; } = new MsgActions();

        /// <summary>
        /// Сообщение подходит под все фильтры: Taskname - список задач через запятую (пусто или * - любая),
        /// Subject - часть заголовка
        /// </summary>
        public bool Fits(Message message)
        {
            // Filters combine with AND, so an empty filter list matches every message.
            foreach (var filter in Filters.List)
            {
                // A blank or "*" parameter disables that filter rather than failing it.
                var param = filter.Param?.Trim();
                if (string.IsNullOrEmpty(param) || param == "*")
                    continue;
                switch (filter.Key)
                {
                    case FilterKey.Taskname:
                        // The parameter is a comma-separated list of task names; entries are
                        // trimmed and compared ignoring case, and any single match passes. E.g.
                        // "A1, B2" matches TaskName "b2", and "A1,*" matches any task.
                        if (!param.Split(',').Select(t => t.Trim()).Any(t => t == "*" || Utils.EqualsIgnoreCase(t, message.TaskName)))
                            return false;
                        break;
                    case FilterKey.Subject:
                        // The title must contain the parameter as a substring, ignoring case.
                        if (!Utils.ContainsIgnoreCase(message.Title, param))
                            return false;
                        break;
                }
            }
            return true;
        }

        public object Clone()
        {
            // MemberwiseClone copies scalars but would share the filter and action lists, so both
            // lists are rebuilt with new item objects.
            var rule = (MessageRule)MemberwiseClone();
            rule.Filters = new MsgFilters { List = Filters.List.Select(f => new MsgFilter(f.Key, f.Param)).ToList() };
            rule.Actions = new MsgActions { List = Actions.List.Select(a => new MsgAction(a.Key, a.Param)).ToList() };
            return rule;
        }

        public static string GetPatternsInfo()
        {
            // This only describes the path placeholders; no substitution happens here.
            return "в путях можно использовать шаблоны: {task} - задача, {date} - дата сообщения (ГГГГ-ММ-ДД), {id} - Id сообщения";
        }

        public override string ToString()
        {
            return $"{Name} (№{DbId}, приоритет {Priority})";
        }
    }

    public enum OBVORIOMessageKinds
    {
        Searching
    }

    public static class OBVORIOMessageKindsExtensions
    {
        /// <summary>
        /// The enum name is upper-cased: Searching gives "SEARCHING", and GetFSearchKind gives
        /// "FSEARCHING".
        /// </summary>
        public static string GetSearchKind(this OBVORIOMessageKinds kind) => kind.ToString().ToUpperInvariant();

        public static string GetFSearchKind(this OBVORIOMessageKinds kind) => "F" + kind.GetSearchKind();
    }
}
