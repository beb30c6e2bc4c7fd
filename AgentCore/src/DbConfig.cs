/*
 * Holds PostgreSQL connection settings and stores them as an XML file. ReadConfig and SaveConfig
 * map the elements one to one, and the password is passed through DPAPI in LocalMachine scope with
 * fixed entropy in both directions. CheckIsValid throws at the first bad field, while IsValid logs
 * it and returns false. ConfigUtils writes the file from a template next to the executable, whose
 * password is plain text; it is encrypted through the same SaveConfig call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Npgsql;

namespace AgentCore
{
    /// <summary>
    /// Параметры подключения к БД (файл db.cfg, XML; пароль хранится зашифрованным DPAPI)
    /// </summary>
    public class DbConfig
    {
        public string Address { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string DbName { get; set; }
        /// <summary>
        /// Последняя выбранная конфигурация портала
        /// </summary>
        public string NodeId { get; set; }
        /// <summary>
        /// This flag, IsCreateDb and dbExtVersion are neither read nor written by ReadConfig or
        /// SaveConfig.
        /// </summary>
        public bool IsNeedSave { get; set; } = true;
        public bool IsCreateDb { get; set; }
        public int dbExtVersion { get; set; }

        /// <summary>
        /// Example: User agent, Address db1:5432 and DbName agentdb give "agent@db1:5432/agentdb".
        /// This summary is used in messages and contains no password.
        /// </summary>
        public string ShortStr => $"{User}@{Address}/{DbName}";

        public string ConnectionString => GetConnectionString(DbName);

        /// <summary>
        /// The database is a parameter so that DbUtil can connect to the server's postgres database
        /// before the target database exists. Timeout is the connection-open timeout in seconds.
        /// </summary>
        internal string GetConnectionString(string database)
        {
            return new NpgsqlConnectionStringBuilder
            {
                Host = Address, Username = User, Password = Password, Database = database, Timeout = 10
            }.ConnectionString;
        }

        /// <summary>
        /// Адрес: server1[:port1][,server2[:port2]]...
        /// </summary>
        public static bool IsAddressValid(string address)
        {
            // The host part allows letters, digits, dot, underscore and hyphen. The port is 1 to 5
            // digits with no range check, so "db:99999" passes. "db:" and "a, b" (with a space)
            // fail, and null is treated as empty and fails.
            return Regex.IsMatch(address ?? "", @"^[A-Za-z0-9._\-]+(:[0-9]{1,5})?(,[A-Za-z0-9._\-]+(:[0-9]{1,5})?)*$");
        }

        public void CheckIsValid()
        {
            // The address is checked before the empty-field checks, and checking stops at the
            // first failure.
            if (!IsAddressValid(Address))
                throw new RctException(ErrorCode.Validation, $"Неверный адрес сервера БД '{Address}'", "Формат: server1[:port1][,server2[:port2]]...");
            Utils.CheckParamEmpty(User, "Не задан пользователь БД");
            Utils.CheckParamEmpty(Password, "Не задан пароль пользователя БД");
            Utils.CheckParamEmpty(DbName, "Не задано имя БД");
        }

        public bool IsValid()
        {
            try
            {
                CheckIsValid();
                return true;
            }
            catch (RctException e)
            {
                // Only RctException is caught here. Any other exception from the checks propagates
                // to the caller.
                AnLogger.Debug("Некорректная конфигурация БД: " + e.GetMessages());
                return false;
            }
        }

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("db.cfg");

        /// <summary>
        /// A null password is encrypted as an empty string. In LocalMachine scope, the stored value
        /// can be decrypted by processes on the same machine but not on another machine.
        /// </summary>
        internal static string EncryptPassword(string password)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), Entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Пароль, который не удалось расшифровать, читается пустым
        /// </summary>
        private static string DecryptPassword(string encrypted)
        {
            try
            {
                // Invalid Base64, or data protected on another machine or with other entropy, ends
                // in the catch below. The result is an empty password, not an exception.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted ?? ""), Entropy, DataProtectionScope.LocalMachine));
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                AnLogger.Warn("Ошибка расшифровки пароля БД: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Чтение db.cfg; null, если файла нет или он не читается
        /// </summary>
        public static DbConfig ReadConfig(string fileName)
        {
            try
            {
                // A missing file returns null without logging. A parse or read failure returns
                // null after logging an error.
                if (!File.Exists(fileName))
                    return null;
                var root = XDocument.Load(fileName).Root;
                // Missing elements become null properties, because casting a null XElement to
                // string gives null.
                return new DbConfig
                {
                    Address = (string)root.Element("Address"),
                    User = (string)root.Element("User"),
                    Password = DecryptPassword((string)root.Element("Password")),
                    DbName = (string)root.Element("DbName"),
                    NodeId = (string)root.Element("NodeId")
                };
            }
            catch (Exception e)
            {
                AnLogger.Error(false, $"Ошибка чтения конфигурации БД '{fileName}'", e);
                return null;
            }
        }

        public void SaveConfig(string fileName)
        {
            // The element names must match those that ReadConfig reads. XDocument.Save overwrites
            // an existing file.
            new XDocument(new XElement("DbConfig",
                new XElement("Address", Address),
                new XElement("User", User),
                new XElement("Password", EncryptPassword(Password)),
                new XElement("DbName", DbName),
                new XElement("NodeId", NodeId))).Save(fileName);
        }
    }

    public static class ConfigUtils
    {
        public const string TemplateFileName = "db.cfg.template";

        /// <summary>
        /// Создание db.cfg из шаблона db.cfg.template рядом с программой (пароль в шаблоне открытый)
        /// </summary>
        /// <param name="fileName">файл конфигурации</param>
        /// <param name="replace">заменить существующий файл</param>
        /// <returns>описание результата</returns>
        public static string InstallDbConfigFromTemplate(string fileName, bool replace)
        {
            // The template is looked up in the application base directory, not in the folder of
            // fileName.
            var template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TemplateFileName);
            // An existing file is kept unless replace is set, and the reason is returned as text.
            // XML or write errors from the template are not caught and reach the caller.
            if (File.Exists(fileName) && !replace)
                return $"Файл конфигурации '{fileName}' уже существует";
            if (!File.Exists(template))
                return $"Не найден шаблон конфигурации '{template}'";
            var root = XDocument.Load(template).Root;
            // NodeId is not taken from the template. The Password element is read as plain text
            // and encrypted by SaveConfig.
            var config = new DbConfig
            {
                Address = (string)root.Element("Address"),
                User = (string)root.Element("User"),
                Password = (string)root.Element("Password"),
                DbName = (string)root.Element("DbName")
            };
            config.SaveConfig(fileName);
            return $"Файл конфигурации '{fileName}' создан из шаблона '{template}': {config.ShortStr}";
        }
    }
}
