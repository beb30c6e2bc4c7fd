/*
 * Builds parameterized WHERE, ORDER BY and LIMIT tails for selecting messages and events. A caller
 * sets the filter properties and calls GetSql. GetSql appends the conditions from GetConditions,
 * which is the base set plus any subclass additions, and fills the caller's dictionary with
 * parameter values keyed without the '@'. Each subclass supplies its date column and a text-search
 * condition that must use @info. ToString renders the same conditions and values for logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentCore
{
    public enum SqlOrderType
    {
        Asc,
        Desc
    }

    public class SqlFilterInterval
    {
        public int Limit { get; }

        public SqlFilterInterval(int limit)
        {
            Limit = limit;
        }
    }

    /// <summary>
    /// Условия выборки из БД: значения передаются параметрами запроса
    /// </summary>
    public abstract class SqlFilter
    {
        public string NodeId { get; set; }
        public string InfoFilter { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public SqlFilterInterval SqlInterval { get; set; }
        /// <summary>
        /// Order clauses build up in call order and are never cleared, so each AddOrder on a reused
        /// filter adds one more column.
        /// </summary>
        private readonly List<string> orders = new List<string>();

        protected abstract string DateColumn { get; }
        protected abstract string InfoCondition { get; }

        public void AddOrder(string column, SqlOrderType order)
        {
            // Example: AddOrder("ts", SqlOrderType.Desc) adds "ts DESC".
            orders.Add(column + (order == SqlOrderType.Desc ? " DESC" : " ASC"));
        }

        /// <summary>
        /// Условия WHERE и значения параметров
        /// </summary>
        internal virtual List<string> GetConditions(Dictionary<string, object> parameters)
        {
            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(NodeId))
            {
                conditions.Add("node_id = @node_id");
                // Values are stored through the indexer, so a key that is already present is
                // overwritten instead of throwing.
                parameters["node_id"] = NodeId;
            }
            if (!string.IsNullOrEmpty(InfoFilter))
            {
                conditions.Add(InfoCondition);
                // The text is wrapped in % for a substring match with ILIKE. A % or _ typed into
                // InfoFilter keeps its pattern meaning.
                parameters["info"] = "%" + InfoFilter + "%";
            }
            if (DateFrom.HasValue)
            {
                conditions.Add(DateColumn + " >= @date_from");
                parameters["date_from"] = DateFrom.Value;
            }
            if (DateTo.HasValue)
            {
                // дата "по" включает весь день
                conditions.Add(DateColumn + " < @date_to");
                // A DateTo at exactly midnight is moved to the next midnight, so with "<" the
                // whole day is included. A DateTo with a time part is used as given, and that
                // exact moment is excluded.
                parameters["date_to"] = DateTo.Value.TimeOfDay == TimeSpan.Zero ? DateTo.Value.AddDays(1) : DateTo.Value;
            }
            return conditions;
        }

        internal string GetSql(string select, Dictionary<string, object> parameters)
        {
            var conditions = GetConditions(parameters);
            // The parts always come in the order WHERE, ORDER BY, LIMIT. With no conditions, no
            // orders and no interval, select is returned unchanged. Example: NodeId "n1" with a
            // Limit of 50 appends " WHERE node_id = @node_id LIMIT 50".
            return select + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
                   (orders.Count > 0 ? " ORDER BY " + string.Join(", ", orders) : "") +
                   (SqlInterval != null ? " LIMIT " + SqlInterval.Limit : "");
        }

        public override string ToString()
        {
            var parameters = new Dictionary<string, object>();
            var conditions = GetConditions(parameters);
            // A fresh dictionary is used, so logging never touches a caller's parameters. Orders
            // and the limit are not shown.
            return string.Join(" AND ", conditions) + " " +
                   string.Join(", ", parameters.Select(p => $"{p.Key}={p.Value}"));
        }
    }

    public class MessagesSqlFilter : SqlFilter
    {
        public IoType? IoTypeFilter { get; set; }
        /// <summary>
        /// Коды сообщений в БД через запятую
        /// </summary>
        public string MsgIds { get; set; }

        protected override string DateColumn => "date_msg";
        protected override string InfoCondition => "(title ILIKE @info OR task_name ILIKE @info OR text ILIKE @info OR reg_number ILIKE @info)";

        internal override List<string> GetConditions(Dictionary<string, object> parameters)
        {
            var conditions = base.GetConditions(parameters);
            if (IoTypeFilter.HasValue)
            {
                conditions.Add("io_type = @io_type");
                // The enum is bound as a short, so the column is compared with its numeric value.
                parameters["io_type"] = (short)IoTypeFilter.Value;
            }
            if (!string.IsNullOrEmpty(MsgIds))
            {
                conditions.Add("id = ANY(@ids)");
                // Example: "3,7" is bound as int[] {3, 7} for "= ANY". An empty or non-numeric
                // item makes int.Parse throw a FormatException. Utils.IsCorrectIdsString checks
                // this comma-separated shape.
                parameters["ids"] = MsgIds.Split(',').Select(int.Parse).ToArray();
            }
            return conditions;
        }
    }

    public class EventsSqlFilter : SqlFilter
    {
        public EventType EventTypeFilter { get; set; } = EventType.All;

        protected override string DateColumn => "ts";
        protected override string InfoCondition => "info ILIKE @info";

        internal override List<string> GetConditions(Dictionary<string, object> parameters)
        {
            var conditions = base.GetConditions(parameters);
            // EventType.All, the default, adds no type condition.
            if (EventTypeFilter != EventType.All)
            {
                conditions.Add("type = @type");
                parameters["type"] = (short)EventTypeFilter;
            }
            return conditions;
        }
    }
}
