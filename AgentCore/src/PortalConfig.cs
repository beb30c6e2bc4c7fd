/*
 * Holds one portal node's connection and schedule settings and derives display state from them. A
 * 401 response is recorded as a private timestamp. While that timestamp is set, every Get...State
 * method reports the authorization error instead of the activity flag. IsNetworkDifferent and
 * IsDifferent compare two configurations, so callers can tell a connection change apart from a
 * settings-only change.
 */
using System;
using System.Text;

namespace AgentCore
{
    /// <summary>
    /// Конфигурация подключения к Portal5 (узел)
    /// </summary>
    public class PortalConfig
    {
        public string NodeId { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string LicenseKey { get; set; }
        public bool SendActive { get; set; }
        public bool ReceiveActive { get; set; }
        public bool ReceiveOutBox { get; set; }
        public bool QuotaCheck { get; set; }
        /// <summary>
        /// By default messages are received every 10 minutes, and receipts are checked for 72 hours
        /// after creation.
        /// </summary>
        public int ReceivePeriodMinutes { get; set; } = 10;
        public int ReceiptCheckDepthHours { get; set; } = 72;
        public bool DictonariesUpdate { get; set; }
        public string DictonariesList { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public DateTime? LastRecvTime { get; set; }
        public bool IsNew { get; set; }

        /// <summary>
        /// Время получения ответа 401: пока задано, вызовы портала приостановлены
        /// </summary>
        private DateTime? unathorizedTime;

        /// <summary>
        /// Integer division truncates: 72 gives 3, 30 gives 1, and anything under 24 gives 0.
        /// </summary>
        public int ReceiptCheckDepthDays => ReceiptCheckDepthHours / 24;
        public bool IsSendActive => SendActive;
        public bool IsQuotaCheckActive => QuotaCheck;
        public bool IsDictionariesUpdateActive => DictonariesUpdate;
        /// <summary>
        /// A test portal is recognised by "portal5test" in the URL; any other URL, or a null one,
        /// counts as main.
        /// </summary>
        public bool IsTest => Url != null && Url.ContainsIgnoreCase("portal5test");
        public bool IsMain => !IsTest;

        public LicenseInfo LicenseInfo => LicenseUtil.GetLicenseInfo(Username, LicenseKey);

        /// <summary>
        /// Produces Base64 of "username:password" in UTF-8, the HTTP Basic credential form. A null
        /// name or password becomes empty in the concatenation.
        /// </summary>
        public string AuthStr => Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));

        public bool HasUnathorized => unathorizedTime.HasValue;
        public bool IsUnathorized() => HasUnathorized;
        /// <summary>
        /// Keeps the time of the first 401; later calls do not move it until UnathorizedClear
        /// resets it.
        /// </summary>
        public void UnathorizedHappens() => unathorizedTime = unathorizedTime ?? DateTime.Now;
        public void UnathorizedClear() => unathorizedTime = null;
        public string UnathorizedDesc =>
            $"Ошибка авторизации на портале для конфигурации '{NodeId}' ({unathorizedTime:dd.MM.yyyy HH:mm:ss}), проверьте имя пользователя и пароль";

        private string GetState(bool active, string operation)
        {
            // An authorization failure overrides the activity message for every operation.
            if (IsUnathorized())
                return UnathorizedDesc;
            return $"{operation} для конфигурации '{NodeId}' {(active ? "активно" : "не активно")}";
        }

        public string GetReceiveState() => GetState(ReceiveActive, "Получение сообщений");
        public string GetSendState() => GetState(IsSendActive, "Отправка сообщений");
        public string GetQuotaCheckState() => GetState(IsQuotaCheckActive, "Получение квоты");
        public string GetDictionariesUpdateState() => GetState(IsDictionariesUpdateActive, "Обновление справочников");

        /// <summary>
        /// Изменились параметры сетевого подключения (адрес, учетные данные, прокси)
        /// </summary>
        public bool IsNetworkDifferent(PortalConfig other)
        {
            // A null other counts as different, and that check comes first, so nothing is read
            // from a null other.
            return other == null || Url != other.Url || Username != other.Username || Password != other.Password ||
                   UseProxy != other.UseProxy || ProxyUrl != other.ProxyUrl ||
                   ProxyUserName != other.ProxyUserName || ProxyPassword != other.ProxyPassword;
        }

        /// <summary>
        /// Отличаются редактируемые параметры конфигурации
        /// </summary>
        public bool IsDifferent(PortalConfig other)
        {
            // Short-circuiting through IsNetworkDifferent guarantees other is non-null before its
            // fields are read. Fields not listed here, such as LastRecvTime, do not make two
            // configurations differ.
            return IsNetworkDifferent(other) || NodeId != other.NodeId || LicenseKey != other.LicenseKey ||
                   SendActive != other.SendActive || ReceiveActive != other.ReceiveActive || QuotaCheck != other.QuotaCheck ||
                   ReceivePeriodMinutes != other.ReceivePeriodMinutes || ReceiptCheckDepthHours != other.ReceiptCheckDepthHours ||
                   DictonariesUpdate != other.DictonariesUpdate || DictonariesList != other.DictonariesList;
        }

        public override string ToString()
        {
            return $"{NodeId} ({Url})";
        }
    }
}
