/*
 * Models work items queued for the service, with their state and type, plus journal events,
 * deletion requests, receive filters and license status. A Request carries an untyped Param whose
 * runtime type depends on the task. GetMsgGuid and ToString inspect Param to tie the request to a
 * message and to log it. Several enum members are aliases, so the numeric value decides the
 * meaning. LicenseUtil returns a not-OK result whose message says whether the key is missing or
 * unconfirmed.
 */
using System;

namespace AgentCore
{
    /// <summary>
    /// Состояние задания; New, Saved и NeedInsert - одно ожидающее состояние
    /// </summary>
    public enum RequestState
    {
        /// <summary>
        /// New, Saved and NeedInsert all equal 0, so a test for any one of them matches all three.
        /// </summary>
        New = 0,
        Saved = New,
        NeedInsert = New,
        Processing = 1,
        Ok = 2,
        Error = 3
    }

    /// <summary>
    /// Тип задания; имена-синонимы обрабатываются как основное значение
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// Explicit numbers fix the stored values; e.g. Receive and LoadMessage are 2 like Load,
        /// and DeleteMessages is 8 like DeleteFromPortal.
        /// </summary>
        Send = 1,
        Load = 2,
        LoadMessage = Load,
        Receive = Load,
        Check = 3,
        ApplyRules = Check,
        UpdateConfig = 4,
        UpdateConfiguration = UpdateConfig,
        UpdateCheckup = 5,
        UpdateFilters = UpdateCheckup,
        CheckStatus = 6,
        DeleteFromService = 7,
        DeleteFromPortal = 8,
        DeleteMessages = DeleteFromPortal,
        LogReceive = 9,
        LoadMessages = LogReceive,
        CheckDictionaries = 10,
        Dictonaries = CheckDictionaries,
        UpdateReferenceBooks = CheckDictionaries,
        GetRequest4Send = 11,
        HeartBeat = 12
    }

    /// <summary>
    /// Задание сервису (таблица tr_requests); Param - строка (Id сообщения) или
    /// Message2Send, MessageFilter, DatePeriod, Messages2Delete
    /// </summary>
    public class Request
    {
        public int DbId { get; set; }
        public string NodeId { get; set; }
        public RequestType Type { get; set; }
        public RequestState State { get; set; }
        public object Param { get; set; }
        public string ErrorDesc { get; set; }
        public DateTime Created { get; set; }

        /// <summary>
        /// The Ok state produces "выполнено"; every other state, including New or Processing, is
        /// reported as an error followed by ErrorDesc.
        /// </summary>
        public string DescForLog => $"задание {this}: {(State == RequestState.Ok ? "выполнено" : "ошибка " + ErrorDesc)}";

        /// <summary>
        /// Id сообщения, к которому относится задание
        /// </summary>
        public string GetMsgGuid()
        {
            // Param's type is matched in order. A string counts only if it is a GUID. A
            // Message2Send gives the portal Id, falling back to LocalGuid before a reply exists. A
            // MessageFilter gives its MessageId, which may be null for period queries. DatePeriod,
            // Messages2Delete and anything else give null.
            switch (Param)
            {
                case string s when Utils.IsGuid(s): return s;
                case Message2Send m: return m.message?.Id ?? m.LocalGuid;
                case MessageFilter f: return f.MessageId;
                default: return null;
            }
        }

        public string GetPrefix()
        {
            return $"Запрос №{DbId}: назначено";
        }

        public string GetTrParamsStr()
        {
            // Relies on the parameter's own ToString, so Message2Send and MessageFilter render
            // their summaries here.
            return Param?.ToString() ?? "";
        }

        public override string ToString()
        {
            // E.g. DbId 5, type Send, node "N1" and state New give "№5 Send (N1, New)", followed
            // by the parameter in brackets when one is set.
            return $"№{DbId} {Type} ({NodeId}, {State})" + (Param == null ? "" : $" [{GetTrParamsStr()}]");
        }
    }

    /// <summary>
    /// Запрос на удаление сообщений за период (портал, БД) или их файлов по списку Id (MsgIds через ';')
    /// </summary>
    public class Messages2Delete : XmlSerializible<Messages2Delete>
    {
        public string NodeId { get; set; }
        public bool Inbox { get; set; }
        public bool Outbox { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public bool DeleteFiles { get; set; }
        public bool DeleteFromPortal { get; set; }
        public string MsgIds { get; set; }

        public override string ToString()
        {
            return $"{Utils.GetDatePeriodString(DateFrom, DateTo)}, входящие={Utils.Bool2Str(Inbox)}, исходящие={Utils.Bool2Str(Outbox)}" +
                   (string.IsNullOrEmpty(MsgIds) ? "" : $", сообщения={MsgIds}");
        }
    }

    /// <summary>
    /// Фильтр периодического приема: задача (Zadacha) для конфигурации (null - для всех)
    /// </summary>
    public class CheckupFilter
    {
        public int DbId { get; set; }
        public string NodeId { get; set; }
        public string Zadacha { get; set; }
        public string Name { get; set; }
    }

    public enum EventType
    {
        All = -1,
        Info = 0,
        Warn = 1,
        Warning = Warn,
        Error = 2,
        System = 3
    }

    /// <summary>
    /// Событие журнала (tr_events)
    /// </summary>
    public class AgentEvent
    {
        public int DbId { get; set; }
        public string NodeId { get; set; }
        public DateTime Date { get; set; }
        public EventType Type { get; set; }
        public string Info { get; set; }
        public string MsgGuid { get; set; }
        public int? RuleId { get; set; }
        public int? RequestId { get; set; }

        /// <summary>
        /// A null NodeId is displayed as "Все".
        /// </summary>
        public string NodeIdView => NodeId ?? "Все";

        public string TypeStr
        {
            get
            {
                switch (Type)
                {
                    case EventType.Warn: return "Предупреждение";
                    case EventType.Error: return "Ошибка";
                    case EventType.System: return "Система";
                    // Info, All and any unlisted value all display as "Информация".
                    default: return "Информация";
                }
            }
        }
    }

    public enum IoType
    {
        In,
        Out
    }

    public class LicenseInfo
    {
        public bool IsOk { get; }
        private readonly string info;

        public LicenseInfo(bool isOk, string info)
        {
            IsOk = isOk;
            this.info = info;
        }

        /// <summary>
        /// Returns the explanatory text passed to the constructor.
        /// </summary>
        public override string ToString() => info;
    }

    /// <summary>
    /// Проверка ключа лицензии. Схема ключей в проекте отсутствует: ключ не подтверждается
    /// </summary>
    public static class LicenseUtil
    {
        public static LicenseInfo GetLicenseInfo(string userName, string licenseKey)
        {
            // A blank or whitespace key yields the "not set" message; any other key yields "not
            // confirmed". IsOk is false in both branches.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return new LicenseInfo(false, $"Ключ лицензии для '{userName}' не задан");
            return new LicenseInfo(false, $"Ключ лицензии для '{userName}' не подтвержден");
        }
    }
}
