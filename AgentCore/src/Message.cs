/*
 * Models a portal message envelope with its attached files and receipts, plus fields the agent
 * keeps for its own database. Normalize replaces null file and receipt arrays with empty ones and
 * converts the creation date to UTC. Later code can then iterate without null checks and compare
 * against DateTime.UtcNow. The receipt-check window is CreationDate plus a depth in hours, unless
 * CheckReceiptTill is already set. NeedCheckReceipt and the status text both go through
 * MessageStatusUtil, whose final-status list decides when checking stops.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace AgentCore
{
    /// <summary>
    /// Сообщение Portal5 (конверт) с файлами и квитанциями
    /// </summary>
    public class Message
    {
        public string Id { get; set; }
        public string CorrelationId { get; set; }
        public string GroupId { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string Status { get; set; }
        public string TaskName { get; set; }
        public string RegNumber { get; set; }
        public long TotalSize { get; set; }
        public Files[] Files { get; set; }
        public Receipt[] Receipts { get; set; }

        // данные агента
        public int DbId { get; set; }
        public string NodeId { get; set; }
        public string LocalGuid { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string SendError { get; set; }
        public int FilesLoaded { get; set; }
        public int? RequestId { get; set; }
        public int? RuleId { get; set; }
        public DateTime? CheckReceiptTill { get; set; }
        /// <summary>
        /// Сообщения нет в БД
        /// </summary>
        [XmlIgnore]
        public bool IsNew { get; set; } = true;
        /// <summary>
        /// Признак нового (не обработанного правилами) сообщения для хранения в БД
        /// </summary>
        public bool IsNewFlag { get; set; }

        /// <summary>
        /// Type is compared ignoring case, so "Inbox" and "INBOX" both count; a null Type gives
        /// false.
        /// </summary>
        public bool IsInbox => "inbox".Equals(Type, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// E.g. TaskName "T1" and Id "42" give "T1:42".
        /// </summary>
        public string TaskIdStr => $"{TaskName}:{Id}";
        public string CreationDateLocal => Utils.Date2Str(CreationDate.ToLocalTime(), "dd.MM.yyyy HH:mm:ss");
        /// <summary>
        /// A new MessageStatusUtil is built on every read; unknown statuses come back unchanged.
        /// </summary>
        public string StatusStrRus => new MessageStatusUtil(Status).getStatusString();

        /// <summary>
        /// Приведение конверта портала: пустые списки и даты в UTC
        /// </summary>
        public Message Normalize()
        {
            Files = Files ?? new Files[0];
            Receipts = Receipts ?? new Receipt[0];
            // Each receipt's own Files array is also replaced when null, so nested loops over
            // receipt files need no null checks.
            foreach (var receipt in Receipts)
                receipt.Files = receipt.Files ?? new Files[0];
            // ToUniversalTime treats an Unspecified-kind date as local; calling Normalize again on
            // a value that is already UTC leaves it unchanged.
            CreationDate = CreationDate.ToUniversalTime();
            return this;
        }

        /// <summary>
        /// Срок проверки квитанций по умолчанию - глубина проверки от даты создания
        /// </summary>
        public void SetCheckReciptDefault(int hours)
        {
            // An existing deadline is kept and only a null one is filled. E.g. CreationDate 08:00
            // UTC with hours 72 gives a deadline three days later at 08:00.
            CheckReceiptTill = CheckReceiptTill ?? CreationDate.AddHours(hours);
        }

        /// <summary>
        /// Статусы проверяются, пока сообщение не в конечном статусе и не вышло за глубину проверки
        /// </summary>
        public bool NeedCheckReceipt(int hours)
        {
            // True only while the status is not final and the current UTC time is before the
            // deadline. When CheckReceiptTill is null, the same default as SetCheckReciptDefault
            // is computed on the fly but not stored. Comparing with UtcNow assumes CreationDate is
            // already UTC, as Normalize makes it.
            return !MessageStatusUtil.IsFinal(Status) && DateTime.UtcNow < (CheckReceiptTill ?? CreationDate.AddHours(hours));
        }
    }

    /// <summary>
    /// Файл сообщения или квитанции
    /// </summary>
    public class Files
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Encrypted { get; set; }
        public string SignedFile { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Полное имя локального файла
        /// </summary>
        public string NameFull { get; set; }
        public bool IsLocal { get; set; }
        public bool HasData { get; set; }
    }

    /// <summary>
    /// Квитанция (статус) сообщения
    /// </summary>
    public class Receipt
    {
        public string Id { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public DateTime? StatusTime { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public Files[] Files { get; set; }
        public int FilesLoaded { get; set; }
    }

    public enum MessageType
    {
        /// <summary>
        /// Each alias shares its value: Everything and All are 0, Inbox and Input are 1, Outbox is
        /// 2, so the names are interchangeable once stored or parsed.
        /// </summary>
        Everything = 0,
        All = Everything,
        Inbox,
        Input = Inbox,
        Outbox
    }

    /// <summary>
    /// Статусы сообщений портала (как в API)
    /// </summary>
    public enum MessageStatus
    {
        /// <summary>
        /// Member names match the API status strings; the @ prefix lets the keyword new be used as
        /// a member name.
        /// </summary>
        draft, queued, sent, delivered, error, processing, registered, rejected, success, @new, read, replied
    }

    public class MessageStatusUtil
    {
        private readonly string status;

        public MessageStatusUtil(string status)
        {
            this.status = status;
        }

        public static bool IsFinal(string status)
        {
            // This is an exact, case-sensitive match, so a null or capitalised status is not final
            // and receipt checking continues until the deadline.
            return new[] { "error", "registered", "rejected", "success" }.Contains(status);
        }

        public string getStatusString()
        {
            // Maps API status codes to Russian display text; any other value, including null, is
            // returned as is.
            switch (status)
            {
                case "draft": return "Черновик";
                case "queued": return "Отправлено";
                case "sent": return "Доставлено";
                case "delivered": return "Загружено";
                case "error": return "Ошибка";
                case "processing": return "Принято в обработку";
                case "registered": return "Зарегистрировано";
                case "rejected": return "Отклонено";
                case "success": return "Успешно";
                case "new": return "Новое";
                case "read": return "Прочитано";
                case "replied": return "Отвечено";
                default: return status;
            }
        }
    }
}
