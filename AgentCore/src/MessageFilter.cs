/*
 * Describes which portal messages to fetch and builds the query string for the message-list
 * request. The start of the period falls back from MinDateTime to the previous receive time. That
 * same fallback feeds both the query string and the readable period text. DatePeriod is a bare
 * date range with the same text formatting.
 */
using System;
using System.Collections.Generic;

namespace AgentCore
{
    /// <summary>
    /// Фильтр запроса сообщений портала: одно сообщение по Id или сообщения за период
    /// </summary>
    public class MessageFilter : XmlSerializible<MessageFilter>
    {
        public string MessageId { get; set; }
        public DateTime? MinDateTime { get; set; }
        public DateTime? MaxDateTime { get; set; }
        public MessageType Type { get; set; }
        public string Task { get; set; }
        public bool CheckReceipt { get; set; }
        public bool ForceLoad { get; set; }
        public bool RepeatRules { get; set; }
        /// <summary>
        /// Pages start at 1, and the page number is always sent.
        /// </summary>
        public int Page { get; set; } = 1;
        /// <summary>
        /// Время предыдущего приема: начало периода, если MinDateTime не задано
        /// </summary>
        public DateTime? LastRecvDateTime { get; set; }

        public bool IsSingleMessage => !string.IsNullOrEmpty(MessageId);

        /// <summary>
        /// К сообщениям применяются правила (кроме запросов только исходящих)
        /// </summary>
        public bool IsFilterable => Type != MessageType.Outbox;

        /// <summary>
        /// An explicit MinDateTime wins; with neither value set, no lower bound is sent.
        /// </summary>
        private DateTime? DateFrom => MinDateTime ?? LastRecvDateTime;

        public string GetPeriodString()
        {
            return IsSingleMessage ? $"сообщение {MessageId}" : Utils.GetDatePeriodString(DateFrom, MaxDateTime);
        }

        private static string IsoDate(DateTime date)
        {
            // The date is converted to UTC, formatted with a literal Z and then escaped, so the
            // colons become %3A in the query.
            return Uri.EscapeDataString(date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        /// <summary>
        /// Строка запроса GET /messages
        /// </summary>
        public string GetResquestString()
        {
            // Parameters are added in a fixed order, only when set, and joined with &. E.g. Task
            // "A B", Type Inbox, no dates and Page 1 give "Task=A%20B&Type=inbox&Page=1".
            // MessageId never appears in this string.
            var query = new List<string>();
            if (!string.IsNullOrEmpty(Task))
                query.Add("Task=" + Uri.EscapeDataString(Task));
            if (DateFrom.HasValue)
                query.Add("MinDateTime=" + IsoDate(DateFrom.Value));
            if (MaxDateTime.HasValue)
                query.Add("MaxDateTime=" + IsoDate(MaxDateTime.Value));
            if (Type != MessageType.Everything)
                query.Add("Type=" + (Type == MessageType.Inbox ? "inbox" : "outbox"));
            query.Add("Page=" + Page);
            return string.Join("&", query);
        }

        public override string ToString()
        {
            return GetPeriodString() + (Type != MessageType.Everything ? $", тип={Type}" : "") +
                   (string.IsNullOrEmpty(Task) ? "" : $", задача={Task}");
        }
    }

    public class DatePeriod : XmlSerializible<DatePeriod>
    {
        public DateTime? MinDateTime { get; set; }
        public DateTime? MaxDateTime { get; set; }

        public override string ToString()
        {
            return Utils.GetDatePeriodString(MinDateTime, MaxDateTime);
        }
    }
}
