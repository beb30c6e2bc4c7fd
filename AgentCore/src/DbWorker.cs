/*
 * Data access for the agent's PostgreSQL database, built on a static connection configuration set
 * by SetConfig. Every public method goes through Run, which opens a new connection per call, runs
 * a lambda and turns exceptions into a Result, returning default values on failure. Writes with
 * several statements use InTransaction on that connection. Parameters are passed as alternating
 * name/value arrays to Command, which sends DateTime values as UTC, while Get turns read
 * timestamps back into local time. Saving or deleting a configuration queues an UpdateConfig
 * request, and deleting messages with files queues a DeleteFromService request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Npgsql;

namespace AgentCore
{
    /// <summary>
    /// Работа с БД агента (PostgreSQL): конфигурации, параметры, задания, события, сообщения, правила,
    /// квота и справочники. Все значения передаются параметрами запросов.
    /// </summary>
    public static class DbWorker
    {
        /// <summary>
        /// Every Run reads this property. While it is null, every database call fails with a
        /// DbError result.
        /// </summary>
        public static DbConfig Config { get; private set; }

        public static void SetConfig(DbConfig config)
        {
            Config = config;
        }

        #region helpers

        /// <summary>
        /// Даты передаются в UTC (timestamptz): момент времени не зависит от часовых поясов сервиса и сервера БД
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] nameValues)
        {
            // nameValues is read in pairs. For example ("node_id", "N1", "time", t) gives @node_id
            // = "N1" and @time = t converted to UTC. A trailing unpaired element is ignored,
            // because the loop needs both i and i+1.
            var cmd = new NpgsqlCommand(sql, connection);
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                // Local and unspecified DateTime values are shifted to UTC, with Unspecified
                // treated as local. UTC values are unchanged, and nullable dates arrive here boxed
                // as DateTime.
                var value = nameValues[i + 1] is DateTime date ? date.ToUniversalTime() : nameValues[i + 1];
                // Null becomes DBNull, so the parameter is sent as SQL NULL. Such a parameter has
                // no type, which is why queries cast it, as in @node_id::varchar.
                cmd.Parameters.AddWithValue((string)nameValues[i], value ?? DBNull.Value);
            }
            return cmd;
        }

        private static int Execute(NpgsqlConnection connection, string sql, params object[] nameValues)
        {
            using (var cmd = Command(connection, sql, nameValues))
                return cmd.ExecuteNonQuery();
        }

        private static object Scalar(NpgsqlConnection connection, string sql, params object[] nameValues)
        {
            using (var cmd = Command(connection, sql, nameValues))
            {
                var value = cmd.ExecuteScalar();
                // DBNull becomes null, so callers can use nullable casts such as (int?)Scalar(...)
                // ?? 0.
                return value is DBNull ? null : value;
            }
        }

        /// <summary>
        /// All rows are read into a list before the reader is disposed. This leaves the connection
        /// free for the next command, as WithReceipts needs.
        /// </summary>
        private static List<T> Query<T>(NpgsqlConnection connection, string sql, Func<NpgsqlDataReader, T> read, params object[] nameValues)
        {
            var list = new List<T>();
            using (var cmd = Command(connection, sql, nameValues))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    list.Add(read(reader));
            return list;
        }

        private static List<T> Query<T>(NpgsqlConnection connection, string sql, Func<NpgsqlDataReader, T> read, Dictionary<string, object> parameters)
        {
            // Flattens a dictionary into the same pair array. For example {a: 1, b: 2} becomes
            // ["a", 1, "b", 2].
            return Query(connection, sql, read, parameters.SelectMany(p => new[] { p.Key, p.Value }).ToArray());
        }

        /// <summary>
        /// Даты читаются как локальное время
        /// </summary>
        private static T Get<T>(NpgsqlDataReader reader, string column)
        {
            // Timestamps come back in local time.
            var value = reader[column];
            if (value is DateTime date)
                value = date.ToLocalTime();
            // DBNull yields default(T): null for reference and nullable types, 0 or false
            // otherwise. The cast unboxes, so T must match the stored CLR type exactly, for
            // example short for smallint columns; a nullable T also accepts its base type.
            return value is DBNull ? default(T) : (T)value;
        }

        /// <summary>
        /// Выполнение действия на открытом подключении; ошибка БД - в результат
        /// </summary>
        private static T Run<T>(out Result result, Func<NpgsqlConnection, T> action)
        {
            // result is replaced on entry, so a result passed by ref to a public method loses its
            // previous contents.
            result = new Result();
            try
            {
                // Throwing here keeps the missing-configuration case on the same catch path as
                // other errors.
                if (Config == null)
                    throw new RctException(ErrorCode.DbError, "Не задана конфигурация подключения к БД");
                using (var connection = new NpgsqlConnection(Config.ConnectionString))
                {
                    connection.Open();
                    return action(connection);
                }
            }
            catch (RctException e)
            {
                // An RctException keeps its own code and message in the result.
                result.Set(e);
            }
            catch (Exception e)
            {
                AnLogger.Debug("Ошибка БД: " + e);
                // Other exceptions are logged in full at Debug level and reported as DbError with
                // the connection summary, which contains no password.
                result.Set(ErrorCode.DbError, "Ошибка работы с БД: " + e.Message, Config?.ShortStr);
            }
            // On any failure the return value is default(T): null for lists and objects, 0 for ids
            // and counts, false for flags. Callers must check result before using it.
            return default(T);
        }

        private static void Run(out Result result, Action<NpgsqlConnection> action)
        {
            // Adapts an Action to the generic overload. The true return value is discarded.
            Run(out result, connection =>
            {
                action(connection);
                return true;
            });
        }

        private static void InTransaction(NpgsqlConnection connection, Action action)
        {
            // If action throws, Commit is skipped and disposing the transaction rolls it back. The
            // exception then reaches Run's catch.
            using (var transaction = connection.BeginTransaction())
            {
                action();
                transaction.Commit();
            }
        }

        #endregion

        #region parameters

        public static bool CheckDatabaseConnection(ref Result result)
        {
            // Success means only that a connection could be opened. No query is sent.
            return Run(out result, connection => true);
        }

        public static int GetDatabaseVersion(out Result result)
        {
            // A missing row, NULL, non-numeric text and a database error all yield 0. Only result
            // tells an unreadable database apart from a version-0 one.
            return GetDatabaseParameterInt("db_version", 0, out result);
        }

        public static int GetDatabaseParameterInt(string name, int defaultValue, out Result result)
        {
            var value = GetParameter(name, out result);
            return int.TryParse(value, out var number) ? number : defaultValue;
        }

        private static string GetParameter(string name, out Result result)
        {
            return Run(out result, connection => (string)Scalar(connection, "SELECT value FROM tr_parameters WHERE name = @name", "name", name));
        }

        public static void SaveParameter(string name, string value, out Result result)
        {
            // Upsert by name: a new name is inserted, and an existing name gets the new value.
            Run(out result, connection => Execute(connection,
                "INSERT INTO tr_parameters (name, value) VALUES (@name, @value) ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value",
                "name", name, "value", value));
        }

        /// <summary>
        /// Время последней отметки работающего сервиса (MinValue - отметки нет)
        /// </summary>
        public static DateTime GetLiveTs(out Result result)
        {
            var value = GetParameter("live_ts", out result);
            // The value is parsed with the invariant culture and RoundtripKind, so ISO text with
            // an offset or Z keeps its instant before the conversion to local time. An absent or
            // unparsable value, or a database error, yields MinValue.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ts) ? ts.ToLocalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// The script is sent as one command without parameters. With useTransaction, all of its
        /// statements commit together or not at all.
        /// </summary>
        public static void ExecuteScript(string sql, bool useTransaction, out Result result)
        {
            Run(out result, connection =>
            {
                if (useTransaction)
                    InTransaction(connection, () => Execute(connection, sql));
                else
                    Execute(connection, sql);
            });
        }

        #endregion

        #region nodes

        private static PortalConfig ReadNode(NpgsqlDataReader r)
        {
            // Column names must match tr_nodes. NULL numeric or boolean columns read as 0 or
            // false, while last_recv_time stays null because it is read as nullable.
            return new PortalConfig
            {
                NodeId = Get<string>(r, "node_id"), Url = Get<string>(r, "url"), Username = Get<string>(r, "username"),
                Password = Get<string>(r, "password"), LicenseKey = Get<string>(r, "license_key"),
                SendActive = Get<bool>(r, "send_active"), ReceiveActive = Get<bool>(r, "receive_active"),
                ReceiveOutBox = Get<bool>(r, "receive_outbox"), QuotaCheck = Get<bool>(r, "quota_check"),
                ReceivePeriodMinutes = Get<int>(r, "receive_period_minutes"), ReceiptCheckDepthHours = Get<int>(r, "receipt_check_depth_hours"),
                DictonariesUpdate = Get<bool>(r, "dictionaries_update"), DictonariesList = Get<string>(r, "dictionaries_list"),
                UseProxy = Get<bool>(r, "use_proxy"), ProxyUrl = Get<string>(r, "proxy_url"),
                ProxyUserName = Get<string>(r, "proxy_username"), ProxyPassword = Get<string>(r, "proxy_password"),
                LastRecvTime = Get<DateTime?>(r, "last_recv_time")
            };
        }

        /// <summary>
        /// Конфигурации порталов: все (nodeId = null) или одна
        /// </summary>
        public static List<PortalConfig> GetNodesList(string nodeId, out Result result)
        {
            // The ::varchar cast gives the null parameter a type. With nodeId null the first
            // condition is true for every row; otherwise only the matching node is returned, which
            // is one row at most, since node_id is the conflict key of the upsert in
            // SavePortalConfig.
            return Run(out result, connection => Query(connection,
                "SELECT * FROM tr_nodes WHERE @node_id::varchar IS NULL OR node_id = @node_id ORDER BY node_id", ReadNode, "node_id", nodeId));
        }

        public static List<PortalConfig> GetNodesList(out Result result)
        {
            return GetNodesList(null, out result);
        }

        /// <summary>
        /// Проверка перед сохранением: возвращает результат проверки, dbResult - ошибку БД
        /// </summary>
        public static Result CheckPortalConfigCanBeSaved(PortalConfig config, out Result dbResult)
        {
            // Validation and database outcomes are kept apart. When the node list cannot be read,
            // an OK check is returned and only dbResult carries the error, so callers must test
            // dbResult first.
            var check = new Result();
            var nodes = GetNodesList(out dbResult);
            if (!dbResult.IsOk)
                return check;
            // Other configurations are searched by URL ignoring case. The config itself is
            // excluded by NodeId, so re-saving an existing configuration with its own URL passes.
            var sameUrl = nodes.FirstOrDefault(n => n.NodeId != config.NodeId && Utils.EqualsIgnoreCase(n.Url, config.Url));
            // The first failing check wins: bad NodeId characters, then an existing code for a new
            // configuration, then a URL already used by another configuration.
            if (!Utils.IsNodeIdChars(config.NodeId))
                check.Set(ErrorCode.Validation, $"Код конфигурации '{config.NodeId}' должен состоять из латинских букв, цифр и '_'");
            else if (config.IsNew && nodes.Any(n => n.NodeId == config.NodeId))
                check.Set(ErrorCode.Validation, $"Конфигурация с кодом '{config.NodeId}' уже существует");
            else if (sameUrl != null)
                check.Set(ErrorCode.Validation, $"Адрес '{config.Url}' уже задан в конфигурации {sameUrl}");
            return check;
        }

        private static void AddUpdateConfigRequest(NpgsqlConnection connection, string nodeId)
        {
            // Queues a request for the service to re-read configurations. It runs on the caller's
            // connection, so inside a transaction it commits or rolls back together with the
            // change.
            Execute(connection, "INSERT INTO tr_requests (node_id, type, state) VALUES (@node_id, @type, @state)",
                "node_id", nodeId, "type", (short)RequestType.UpdateConfig, "state", (short)RequestState.New);
        }

        /// <summary>
        /// Сохранение конфигурации и задание сервису на её перечитывание
        /// </summary>
        public static void SavePortalConfig(PortalConfig config, ref Result result)
        {
            // The upsert by node_id and the request share one transaction. last_recv_time is not
            // in the column list, so saving keeps the stored receive time.
            Run(out result, connection => InTransaction(connection, () =>
            {
                Execute(connection,
                    @"INSERT INTO tr_nodes (node_id, url, username, password, license_key, send_active, receive_active, receive_outbox,
                        quota_check, receive_period_minutes, receipt_check_depth_hours, dictionaries_update, dictionaries_list,
                        use_proxy, proxy_url, proxy_username, proxy_password)
                      VALUES (@node_id, @url, @username, @password, @license_key, @send_active, @receive_active, @receive_outbox,
                        @quota_check, @receive_period_minutes, @receipt_check_depth_hours, @dictionaries_update, @dictionaries_list,
                        @use_proxy, @proxy_url, @proxy_username, @proxy_password)
                      ON CONFLICT (node_id) DO UPDATE SET url = EXCLUDED.url, username = EXCLUDED.username, password = EXCLUDED.password,
                        license_key = EXCLUDED.license_key, send_active = EXCLUDED.send_active, receive_active = EXCLUDED.receive_active,
                        receive_outbox = EXCLUDED.receive_outbox, quota_check = EXCLUDED.quota_check,
                        receive_period_minutes = EXCLUDED.receive_period_minutes, receipt_check_depth_hours = EXCLUDED.receipt_check_depth_hours,
                        dictionaries_update = EXCLUDED.dictionaries_update, dictionaries_list = EXCLUDED.dictionaries_list,
                        use_proxy = EXCLUDED.use_proxy, proxy_url = EXCLUDED.proxy_url, proxy_username = EXCLUDED.proxy_username,
                        proxy_password = EXCLUDED.proxy_password",
                    "node_id", config.NodeId, "url", config.Url, "username", config.Username, "password", config.Password,
                    "license_key", config.LicenseKey, "send_active", config.SendActive, "receive_active", config.ReceiveActive,
                    "receive_outbox", config.ReceiveOutBox, "quota_check", config.QuotaCheck,
                    "receive_period_minutes", config.ReceivePeriodMinutes, "receipt_check_depth_hours", config.ReceiptCheckDepthHours,
                    "dictionaries_update", config.DictonariesUpdate, "dictionaries_list", config.DictonariesList,
                    "use_proxy", config.UseProxy, "proxy_url", config.ProxyUrl, "proxy_username", config.ProxyUserName,
                    "proxy_password", config.ProxyPassword);
                AddUpdateConfigRequest(connection, config.NodeId);
            }));
            // IsNew is cleared only on success, so after a failed first save the configuration is
            // still checked as new.
            if (result.IsOk)
                config.IsNew = false;
        }

        /// <summary>
        /// Удаление конфигурации с её правилами и фильтрами; сервису - задание на перечитывание
        /// </summary>
        public static void DeletePortalConfig(string nodeId, out Result result)
        {
            Run(out result, connection => InTransaction(connection, () =>
            {
                // Rules and checkup filters are removed before the node row, all in one
                // transaction. Messages, events, quota and dictionaries of the node are not
                // touched here.
                Execute(connection, "DELETE FROM tr_rules WHERE node_id = @node_id", "node_id", nodeId);
                Execute(connection, "DELETE FROM tr_checkup_filters WHERE node_id = @node_id", "node_id", nodeId);
                Execute(connection, "DELETE FROM tr_nodes WHERE node_id = @node_id", "node_id", nodeId);
                AddUpdateConfigRequest(connection, nodeId);
            }));
        }

        public static void SaveLastRecvTime(PortalConfig config, out Result result)
        {
            // Updates only an existing row. An unknown node changes nothing and still leaves an OK
            // result.
            Run(out result, connection => Execute(connection, "UPDATE tr_nodes SET last_recv_time = @time WHERE node_id = @node_id",
                "time", config.LastRecvTime, "node_id", config.NodeId));
        }

        /// <summary>
        /// Ожидающие задания на перечитывание конфигураций не нужны: при запуске конфигурации читаются заново
        /// </summary>
        public static void CancelUpdateNodeRequestst(out Result result)
        {
            // Pending UpdateConfig requests of every node are marked Ok with a cancellation note
            // instead of being deleted, so they remain in tr_requests.
            Run(out result, connection => Execute(connection,
                "UPDATE tr_requests SET state = @ok, error_desc = @desc, updated = now() WHERE type = @type AND state = @new",
                "ok", (short)RequestState.Ok, "desc", "отменено при запуске сервиса", "type", (short)RequestType.UpdateConfig,
                "new", (short)RequestState.New));
        }

        public static void SaveCheckupFilter(CheckupFilter filter, out Result result)
        {
            // A DbId of 0 means new: the row is inserted and the generated id returned. Otherwise
            // the row with that id is updated. On failure Run returns 0, which is what gets
            // assigned to DbId.
            filter.DbId = Run(out result, connection =>
            {
                // One pair array serves both statements. id is needed only by the UPDATE.
                var values = new object[] { "node_id", filter.NodeId, "zadacha", filter.Zadacha, "name", filter.Name, "id", filter.DbId };
                if (filter.DbId != 0)
                {
                    Execute(connection, "UPDATE tr_checkup_filters SET node_id = @node_id, zadacha = @zadacha, name = @name WHERE id = @id", values);
                    return filter.DbId;
                }
                return (int)Scalar(connection, "INSERT INTO tr_checkup_filters (node_id, zadacha, name) VALUES (@node_id, @zadacha, @name) RETURNING id", values);
            });
        }

        /// <summary>
        /// Фильтры периодического приема конфигурации (и общие, без конфигурации)
        /// </summary>
        public static List<CheckupFilter> GetCheckupFilters(string nodeId, out Result result)
        {
            // Filters with no node_id are shared and returned for every configuration together
            // with those of nodeId. With nodeId null only the shared ones match, because node_id =
            // NULL is never true.
            return Run(out result, connection => Query(connection,
                "SELECT * FROM tr_checkup_filters WHERE node_id IS NULL OR node_id = @node_id ORDER BY id",
                r => new CheckupFilter { DbId = Get<int>(r, "id"), NodeId = Get<string>(r, "node_id"), Zadacha = Get<string>(r, "zadacha"), Name = Get<string>(r, "name") },
                "node_id", nodeId));
        }

        #endregion

        #region requests

        /// <summary>
        /// Only these types, plus string, can be stored as a request parameter. ParamType,
        /// ParamText and ReadParam must cover the same set.
        /// </summary>
        private static readonly Type[] ParamTypes = { typeof(Message2Send), typeof(MessageFilter), typeof(DatePeriod), typeof(Messages2Delete) };

        private static string ParamType(object param)
        {
            if (param == null)
                return null;
            // The stored type is the short class name, such as DatePeriod or String. Any other
            // type throws inside Run, so SaveRequest ends with a Validation result.
            if (param is string || ParamTypes.Contains(param.GetType()))
                return param.GetType().Name;
            throw new RctException(ErrorCode.Validation, $"Неподдерживаемый параметр задания: {param.GetType().Name}");
        }

        private static string ParamText(object param)
        {
            switch (param)
            {
                case string s: return s;
                case Message2Send m: return m.Serialize();
                case MessageFilter f: return f.Serialize();
                case DatePeriod p: return p.Serialize();
                case Messages2Delete d: return d.Serialize();
                default: return null;
            }
        }

        private static object ReadParam(string type, string text)
        {
            switch (type)
            {
                // nameof(String) matches the name that ParamType stores for a string parameter.
                case nameof(String): return text;
                case nameof(Message2Send): return Message2Send.Deserialize(text);
                case nameof(MessageFilter): return MessageFilter.Deserialize(text);
                case nameof(DatePeriod): return DatePeriod.Deserialize(text);
                case nameof(Messages2Delete): return Messages2Delete.Deserialize(text);
                // An unknown or null type name gives a null Param instead of an error.
                default: return null;
            }
        }

        private static Request ReadRequest(NpgsqlDataReader r)
        {
            return new Request
            {
                DbId = Get<int>(r, "id"), NodeId = Get<string>(r, "node_id"), Type = (RequestType)Get<short>(r, "type"),
                State = (RequestState)Get<short>(r, "state"), Param = ReadParam(Get<string>(r, "param_type"), Get<string>(r, "param")),
                ErrorDesc = Get<string>(r, "error_desc"), Created = Get<DateTime>(r, "created")
            };
        }

        public static Request GetRequest(long requestId, out Result result)
        {
            // The id is narrowed to int to match the column parameter. No match returns null with
            // an OK result.
            return Run(out result, connection => Query(connection, "SELECT * FROM tr_requests WHERE id = @id", ReadRequest, "id", (int)requestId).FirstOrDefault());
        }

        /// <summary>
        /// Задания в состоянии state: всех конфигураций (nodeId = null) или одной
        /// </summary>
        public static List<Request> GetRequests(RequestState state, string nodeId, out Result result)
        {
            // The same typed-null pattern as GetNodesList: a null nodeId selects requests of all
            // nodes, in ascending id order.
            return Run(out result, connection => Query(connection,
                "SELECT * FROM tr_requests WHERE state = @state AND (@node_id::varchar IS NULL OR node_id = @node_id) ORDER BY id",
                ReadRequest, "state", (short)state, "node_id", nodeId));
        }

        public static void SetRequestState(int dbId, RequestState state, out Result result)
        {
            SetRequestState(dbId, state, null, out result);
        }

        public static void SetRequestState(int dbId, RequestState state, string errorDesc, out Result result)
        {
            Run(out result, connection => Execute(connection, "UPDATE tr_requests SET state = @state, error_desc = @error_desc, updated = now() WHERE id = @id",
                "state", (short)state, "error_desc", errorDesc, "id", dbId));
        }

        /// <summary>
        /// Смена состояния, только если задание в БД еще в прежнем состоянии
        /// </summary>
        public static bool UpdateRequestState(Request request, RequestState newState, out Result result)
        {
            // Compare-and-set: the WHERE clause includes the state the caller last saw. If another
            // process changed the request first, no row is updated and false is returned without
            // touching the object. A database error also returns false; only result separates the
            // two cases.
            var updated = Run(out result, connection => Execute(connection,
                "UPDATE tr_requests SET state = @new, updated = now() WHERE id = @id AND state = @old",
                "new", (short)newState, "id", request.DbId, "old", (short)request.State)) > 0;
            if (updated)
                request.State = newState;
            return updated;
        }

        public static void SaveRequest(Request request, out Result result)
        {
            // Same insert-or-update scheme by DbId as SaveCheckupFilter. The parameter is stored
            // as its type name plus serialized text, so ReadRequest can rebuild it.
            request.DbId = Run(out result, connection =>
            {
                var values = new object[]
                {
                    "node_id", request.NodeId, "type", (short)request.Type, "state", (short)request.State,
                    "param_type", ParamType(request.Param), "param", ParamText(request.Param), "error_desc", request.ErrorDesc, "id", request.DbId
                };
                if (request.DbId != 0)
                {
                    Execute(connection, @"UPDATE tr_requests SET node_id = @node_id, type = @type, state = @state, param_type = @param_type,
                        param = @param, error_desc = @error_desc, updated = now() WHERE id = @id", values);
                    return request.DbId;
                }
                return (int)Scalar(connection, @"INSERT INTO tr_requests (node_id, type, state, param_type, param, error_desc)
                    VALUES (@node_id, @type, @state, @param_type, @param, @error_desc) RETURNING id", values);
            });
        }

        #endregion

        #region events, quota, dictionaries

        public static void SaveEvent(string nodeId, string text, EventType type, string msgGuid, int? ruleId, int? requestId, out Result result)
        {
            Run(out result, connection => Execute(connection,
                "INSERT INTO tr_events (node_id, type, info, msg_guid, rule_id, request_id) VALUES (@node_id, @type, @info, @msg_guid, @rule_id, @request_id)",
                "node_id", nodeId, "type", (short)type, "info", text, "msg_guid", msgGuid, "rule_id", ruleId, "request_id", requestId));
        }

        public static List<AgentEvent> GetEventsList(EventsSqlFilter filter, out Result result)
        {
            var parameters = new Dictionary<string, object>();
            // The filter supplies the WHERE text and fills parameters. This runs outside Run, so
            // an exception here reaches the caller instead of the result.
            var sql = filter.GetSql("SELECT * FROM tr_events", parameters);
            return Run(out result, connection => Query(connection, sql, r => new AgentEvent
            {
                DbId = Get<int>(r, "id"), NodeId = Get<string>(r, "node_id"), Date = Get<DateTime>(r, "ts"),
                Type = (EventType)Get<short>(r, "type"), Info = Get<string>(r, "info"), MsgGuid = Get<string>(r, "msg_guid"),
                RuleId = Get<int?>(r, "rule_id"), RequestId = Get<int?>(r, "request_id")
            }, parameters));
        }

        public static void UpdateQuotaInfo(string nodeId, Quota quota, ref Result result)
        {
            // One quota row per node. The upsert overwrites the previous figures and sets ts to
            // the server time.
            Run(out result, connection => Execute(connection,
                @"INSERT INTO tr_quota (node_id, total_quota, used_quota, message_size, ts) VALUES (@node_id, @total, @used, @size, now())
                  ON CONFLICT (node_id) DO UPDATE SET total_quota = EXCLUDED.total_quota, used_quota = EXCLUDED.used_quota,
                  message_size = EXCLUDED.message_size, ts = now()",
                "node_id", nodeId, "total", quota.TotalQuota, "used", quota.UsedQuota, "size", quota.MessageSize));
        }

        public static Quota GetQuotaInfo(string nodeId, out Result result)
        {
            // No row yields null with an OK result.
            return Run(out result, connection => Query(connection, "SELECT * FROM tr_quota WHERE node_id = @node_id", r => new Quota
            {
                TotalQuota = Get<long>(r, "total_quota"), UsedQuota = Get<long>(r, "used_quota"),
                MessageSize = Get<long>(r, "message_size"), Ts = Get<DateTime>(r, "ts")
            }, "node_id", nodeId).FirstOrDefault());
        }

        public static DictionaryInfo GetDictionaryInfo(string nodeId, string id, ref Result result)
        {
            // Items are stored as JSON text. A NULL column reads as an empty list.
            return Run(out result, connection => Query(connection, "SELECT * FROM tr_dictionaries WHERE node_id = @node_id AND dict_id = @dict_id",
                r => new DictionaryInfo
                {
                    Id = Get<string>(r, "dict_id"), Text = Get<string>(r, "text"), Date = Get<DateTime>(r, "date"),
                    Items = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(Get<string>(r, "items") ?? "[]")
                }, "node_id", nodeId, "dict_id", id).FirstOrDefault());
        }

        public static void UpdateDictionary(string nodeId, DictionaryInfo dict, ref Result result)
        {
            // (node_id, dict_id) identifies a dictionary. Saving again replaces its text, date and
            // items and refreshes ts.
            Run(out result, connection => Execute(connection,
                @"INSERT INTO tr_dictionaries (node_id, dict_id, text, date, items, ts) VALUES (@node_id, @dict_id, @text, @date, @items, now())
                  ON CONFLICT (node_id, dict_id) DO UPDATE SET text = EXCLUDED.text, date = EXCLUDED.date, items = EXCLUDED.items, ts = now()",
                "node_id", nodeId, "dict_id", dict.Id, "text", dict.Text, "date", dict.Date, "items", JsonConvert.SerializeObject(dict.Items)));
        }

        #endregion

        #region rules

        public static List<MessageRule> GetMsgRules(string nodeId, ref Result result, bool activeOnly)
        {
            // NOT @active_only OR is_active: false returns every rule of the node, true only the
            // active ones. Rows are ordered by priority, then by id for equal priorities. NULL
            // filters or actions read as empty lists.
            return Run(out result, connection => Query(connection,
                "SELECT * FROM tr_rules WHERE node_id = @node_id AND (NOT @active_only OR is_active) ORDER BY priority, id",
                r => new MessageRule
                {
                    DbId = Get<int>(r, "id"), NodeId = Get<string>(r, "node_id"), Name = Get<string>(r, "name"),
                    Priority = Get<int>(r, "priority"), IsActive = Get<bool>(r, "is_active"), Kind = Get<string>(r, "kind"),
                    Filters = new MsgFilters { List = JsonConvert.DeserializeObject<List<MsgFilter>>(Get<string>(r, "filters") ?? "[]") },
                    Actions = new MsgActions { List = JsonConvert.DeserializeObject<List<MsgAction>>(Get<string>(r, "actions") ?? "[]") }
                }, "node_id", nodeId, "active_only", activeOnly));
        }

        public static void SaveMsgRule(MessageRule rule, out Result result)
        {
            // Same insert-or-update scheme by DbId. A null Filters or Actions throws inside the
            // lambda and is reported as a DbError result.
            rule.DbId = Run(out result, connection =>
            {
                var values = new object[]
                {
                    "node_id", rule.NodeId, "name", rule.Name, "priority", rule.Priority, "is_active", rule.IsActive, "kind", rule.Kind,
                    "filters", JsonConvert.SerializeObject(rule.Filters.List), "actions", JsonConvert.SerializeObject(rule.Actions.List), "id", rule.DbId
                };
                if (rule.DbId != 0)
                {
                    Execute(connection, @"UPDATE tr_rules SET node_id = @node_id, name = @name, priority = @priority, is_active = @is_active,
                        kind = @kind, filters = @filters, actions = @actions WHERE id = @id", values);
                    return rule.DbId;
                }
                return (int)Scalar(connection, @"INSERT INTO tr_rules (node_id, name, priority, is_active, kind, filters, actions)
                    VALUES (@node_id, @name, @priority, @is_active, @kind, @filters, @actions) RETURNING id", values);
            });
        }

        public static void SaveMsgRuleEvent(int msgDbId, int ruleDbId, ref Result result)
        {
            // Records that a rule was applied to a message. This is a plain insert with no
            // conflict handling.
            Run(out result, connection => Execute(connection, "INSERT INTO tr_msg_rule_events (msg_id, rule_id) VALUES (@msg_id, @rule_id)",
                "msg_id", msgDbId, "rule_id", ruleDbId));
        }

        #endregion

        #region messages

        /// <summary>
        /// Shared column list for every message SELECT, so ReadMessage always finds the columns it
        /// reads.
        /// </summary>
        private const string MessageColumns =
            "id, node_id, guid, local_guid, correlation_id, io_type, task_name, title, text, status, reg_number, total_size, date_msg, msg_from, msg_to, files, files_loaded, is_new, rule_id, request_id";

        private static Message ReadMessage(NpgsqlDataReader r)
        {
            return new Message
            {
                DbId = Get<int>(r, "id"), NodeId = Get<string>(r, "node_id"), Id = Get<string>(r, "guid"), LocalGuid = Get<string>(r, "local_guid"),
                CorrelationId = Get<string>(r, "correlation_id"), Type = Get<short>(r, "io_type") == (short)IoType.In ? "inbox" : "outbox",
                TaskName = Get<string>(r, "task_name"), Title = Get<string>(r, "title"), Text = Get<string>(r, "text"),
                Status = Get<string>(r, "status"), RegNumber = Get<string>(r, "reg_number"), TotalSize = Get<long>(r, "total_size"),
                CreationDate = Get<DateTime>(r, "date_msg").ToUniversalTime(), From = Get<string>(r, "msg_from"), To = Get<string>(r, "msg_to"),
                Files = JsonConvert.DeserializeObject<Files[]>(Get<string>(r, "files") ?? "[]"), FilesLoaded = Get<int>(r, "files_loaded"),
                IsNew = false, IsNewFlag = Get<bool>(r, "is_new"), RuleId = Get<int?>(r, "rule_id"), RequestId = Get<int?>(r, "request_id"),
                Receipts = new Receipt[0]
            };
        }

        private static List<Receipt> ReadReceipts(NpgsqlConnection connection, int msgDbId)
        {
            return Query(connection, "SELECT * FROM tr_msg_receipts WHERE msg_id = @msg_id ORDER BY id", r => new Receipt
            {
                Id = Get<string>(r, "receipt_id"), Status = Get<string>(r, "status"), StatusTime = Get<DateTime?>(r, "status_time"),
                Message = Get<string>(r, "message"), Files = JsonConvert.DeserializeObject<Files[]>(Get<string>(r, "files") ?? "[]"),
                FilesLoaded = Get<int>(r, "files_loaded")
            }, "msg_id", msgDbId);
        }

        private static int FindMessageDbId(NpgsqlConnection connection, Message message)
        {
            // Returns 0 when no row matches the node and guid.
            return (int?)Scalar(connection, "SELECT id FROM tr_msg_in WHERE node_id = @node_id AND guid = @guid",
                "node_id", message.NodeId, "guid", message.Id) ?? 0;
        }

        /// <summary>
        /// Состояние сообщения в БД: IsNew, DbId, RuleId, локальные файлы сообщения и сохраненных квитанций
        /// </summary>
        public static void GetMessageDbInfo(Message message, ref Result result)
        {
            // Merges stored state into a message that is not yet tied to a row. IsNew is true when
            // no row with the same node and guid exists. Otherwise DbId, RuleId, LocalGuid and
            // local file state are copied in. Receipts are matched by Id: stored receipts absent
            // from the message are ignored, and unmatched message receipts keep their values.
            Run(out result, connection =>
            {
                var stored = Query(connection, $"SELECT {MessageColumns} FROM tr_msg_in WHERE node_id = @node_id AND guid = @guid", ReadMessage,
                    "node_id", message.NodeId, "guid", message.Id).FirstOrDefault();
                message.IsNew = stored == null;
                if (stored == null)
                    return;
                message.DbId = stored.DbId;
                message.RuleId = stored.RuleId;
                message.LocalGuid = stored.LocalGuid;
                CopyLocalState(stored.Files, message.Files);
                foreach (var storedReceipt in ReadReceipts(connection, stored.DbId))
                {
                    var receipt = message.Receipts.FirstOrDefault(x => x.Id == storedReceipt.Id);
                    if (receipt == null) continue;
                    receipt.FilesLoaded = storedReceipt.FilesLoaded;
                    CopyLocalState(storedReceipt.Files, receipt.Files);
                }
            });
        }

        private static void CopyLocalState(Files[] from, Files[] to)
        {
            foreach (var file in to ?? new Files[0])
            {
                // Files are matched by Id, and files without a stored match keep their state. from
                // comes from ReadMessage or ReadReceipts, which turn a NULL column into an empty
                // array.
                var local = from.FirstOrDefault(f => f.Id == file.Id);
                if (local == null) continue;
                file.NameFull = local.NameFull;
                file.IsLocal = local.IsLocal;
                file.HasData = local.HasData;
            }
        }

        /// <summary>
        /// Сохранение сообщения (новое или обновление по Id портала) вместе с его квитанциями
        /// </summary>
        public static void SaveMessage(Message message, ref Result result)
        {
            Run(out result, connection => InTransaction(connection, () =>
            {
                // Upsert on (node_id, guid) that returns the row id in both cases. On conflict,
                // COALESCE keeps the stored local_guid, sender, recipient, rule_id and request_id
                // when the new value is null. Title, text, status, sizes, files and is_new are
                // overwritten, while correlation_id, io_type, task_name and date_msg keep their
                // first values.
                message.DbId = (int)Scalar(connection, $@"INSERT INTO tr_msg_in (node_id, guid, local_guid, correlation_id, io_type, task_name, title, text,
                        status, reg_number, total_size, date_msg, msg_from, msg_to, files, files_loaded, is_new, rule_id, request_id)
                    VALUES (@node_id, @guid, @local_guid, @correlation_id, @io_type, @task_name, @title, @text,
                        @status, @reg_number, @total_size, @date_msg, @msg_from, @msg_to, @files, @files_loaded, @is_new, @rule_id, @request_id)
                    ON CONFLICT (node_id, guid) DO UPDATE SET local_guid = COALESCE(EXCLUDED.local_guid, tr_msg_in.local_guid),
                        title = EXCLUDED.title, text = EXCLUDED.text, status = EXCLUDED.status, reg_number = EXCLUDED.reg_number,
                        total_size = EXCLUDED.total_size, msg_from = COALESCE(EXCLUDED.msg_from, tr_msg_in.msg_from),
                        msg_to = COALESCE(EXCLUDED.msg_to, tr_msg_in.msg_to), files = EXCLUDED.files, files_loaded = EXCLUDED.files_loaded,
                        is_new = EXCLUDED.is_new, rule_id = COALESCE(EXCLUDED.rule_id, tr_msg_in.rule_id),
                        request_id = COALESCE(EXCLUDED.request_id, tr_msg_in.request_id)
                    RETURNING id",
                    "node_id", message.NodeId, "guid", message.Id, "local_guid", message.LocalGuid, "correlation_id", message.CorrelationId,
                    "io_type", (short)(message.IsInbox ? IoType.In : IoType.Out), "task_name", message.TaskName, "title", message.Title,
                    "text", message.Text, "status", message.Status, "reg_number", message.RegNumber, "total_size", message.TotalSize,
                    "date_msg", message.CreationDate, "msg_from", message.From, "msg_to", message.To,
                    "files", JsonConvert.SerializeObject(message.Files), "files_loaded", message.FilesLoaded, "is_new", message.IsNewFlag,
                    "rule_id", message.RuleId, "request_id", message.RequestId);
                // Receipts are saved in the same transaction once DbId is known, with their file
                // state updated.
                SaveReceipts(connection, message, true);
            }));
        }

        /// <summary>
        /// Квитанции сохраняются один раз; при updateFiles обновляется состояние их файлов
        /// </summary>
        private static int SaveReceipts(NpgsqlConnection connection, Message message, bool updateFiles)
        {
            // An unknown DbId is looked up by node and guid. A message that is not in the database
            // throws, and Run turns that into a DbError result.
            if (message.DbId == 0)
                message.DbId = FindMessageDbId(connection, message);
            if (message.DbId == 0)
                throw new RctException(ErrorCode.DbError, $"Сообщение {message.TaskIdStr} не найдено в БД");
            var saved = 0;
            foreach (var receipt in message.Receipts ?? new Receipt[0])
            {
                var values = new object[]
                {
                    "msg_id", message.DbId, "receipt_id", receipt.Id, "status", receipt.Status, "status_time", receipt.StatusTime,
                    "message", receipt.Message, "files", JsonConvert.SerializeObject(receipt.Files), "files_count", receipt.Files?.Length ?? 0,
                    "files_loaded", receipt.FilesLoaded
                };
                // Each (msg_id, receipt_id) is inserted once; a repeated receipt inserts nothing
                // and adds 0. For example, three receipts of which one is already stored give a
                // count of 2.
                saved += Execute(connection, @"INSERT INTO tr_msg_receipts (msg_id, receipt_id, status, status_time, message, files, files_count, files_loaded)
                    VALUES (@msg_id, @receipt_id, @status, @status_time, @message, @files, @files_count, @files_loaded)
                    ON CONFLICT (msg_id, receipt_id) DO NOTHING", values);
                // With updateFiles, the file list and loaded count are overwritten for new and
                // existing receipts alike. The other receipt columns keep their first stored
                // values.
                if (updateFiles)
                    Execute(connection, "UPDATE tr_msg_receipts SET files = @files, files_loaded = @files_loaded WHERE msg_id = @msg_id AND receipt_id = @receipt_id", values);
            }
            // The message status is overwritten with message.Status on every call, even when no
            // receipt is new.
            Execute(connection, "UPDATE tr_msg_in SET status = @status WHERE id = @id", "status", message.Status, "id", message.DbId);
            return saved;
        }

        /// <summary>
        /// Сохранение новых квитанций сообщения; возвращает число сохраненных
        /// </summary>
        public static int SaveMessageReceipt(Message message, bool updateFiles, ref Result result)
        {
            // No InTransaction here, so each receipt statement commits on its own.
            return Run(out result, connection => SaveReceipts(connection, message, updateFiles));
        }

        /// <summary>
        /// Есть квитанции с незагруженными файлами
        /// </summary>
        public static bool CheckMessageReceiptFiles(Message message, ref Result result)
        {
            // True when any stored receipt of the message has fewer files loaded than it lists. A
            // database error gives false.
            return Run(out result, connection => (bool)Scalar(connection,
                @"SELECT EXISTS (SELECT 1 FROM tr_msg_receipts r JOIN tr_msg_in m ON m.id = r.msg_id
                  WHERE m.node_id = @node_id AND m.guid = @guid AND r.files_loaded < r.files_count)",
                "node_id", message.NodeId, "guid", message.Id));
        }

        public static void UpdateMessageReceiptFiles(Message message, ref Result result)
        {
            // The count of newly saved receipts is discarded.
            SaveMessageReceipt(message, true, ref result);
        }

        public static List<Message> GetMessagesList(MessagesSqlFilter filter, bool withReceipts, out Result result)
        {
            var parameters = new Dictionary<string, object>();
            // The filter builds the WHERE and ORDER text and its parameters before Run, outside
            // its error handling.
            var sql = filter.GetSql($"SELECT {MessageColumns} FROM tr_msg_in", parameters);
            return Run(out result, connection => WithReceipts(connection, Query(connection, sql, ReadMessage, parameters), withReceipts));
        }

        private static List<Message> WithReceipts(NpgsqlConnection connection, List<Message> messages, bool withReceipts)
        {
            if (withReceipts)
                foreach (var message in messages)
                    message.Receipts = ReadReceipts(connection, message.DbId).ToArray();
            return messages;
        }

        /// <summary>
        /// Цепочка сообщений, связанных через CorrelationId, от корневого; корень, которого нет в БД,
        /// возвращается как новое сообщение только с Id
        /// </summary>
        public static List<Message> GetCorrelatedMessages(Message message, bool withReceipts, out Result result)
        {
            return Run(out result, connection =>
            {
                var root = message.Id;
                var visited = new HashSet<string> { message.Id };
                // Walks correlation_id links up until a guid with no parent, a guid not stored, or
                // one already seen. Example: C points to B and B's row points to A, which has
                // none, so the root is A. If B were not stored, the scalar would give null and B
                // would be the root. The visited set stops a loop such as A to B to A.
                for (var parent = message.CorrelationId; !string.IsNullOrEmpty(parent) && visited.Add(parent);)
                {
                    root = parent;
                    parent = (string)Scalar(connection, "SELECT correlation_id FROM tr_msg_in WHERE node_id = @node_id AND guid = @guid",
                        "node_id", message.NodeId, "guid", parent);
                }
                // The recursive query starts from the root and its direct replies, then adds every
                // message of the same node whose correlation_id is the guid of a message already
                // found. UNION drops duplicate rows, which also ends cycles. The chain is ordered
                // by date_msg.
                var messages = Query(connection, $@"WITH RECURSIVE chain AS (
                        SELECT * FROM tr_msg_in WHERE node_id = @node_id AND (guid = @root OR correlation_id = @root)
                        UNION SELECT m.* FROM tr_msg_in m JOIN chain c ON m.node_id = c.node_id AND m.correlation_id = c.guid)
                    SELECT {MessageColumns} FROM chain ORDER BY date_msg", ReadMessage, "node_id", message.NodeId, "root", root);
                // When the root itself is not stored, a placeholder with only Id, NodeId and empty
                // arrays is put first.
                if (messages.All(m => m.Id != root))
                    messages.Insert(0, new Message { Id = root, NodeId = message.NodeId, Files = new Files[0], Receipts = new Receipt[0] });
                return WithReceipts(connection, messages, withReceipts);
            });
        }

        /// <summary>
        /// Удаление сообщений конфигурации за период; при deleteFiles - задание сервису на удаление их папок
        /// </summary>
        public static void DeleteMessages(Messages2Delete filter, bool deleteFiles, ref Result result)
        {
            // When Inbox and Outbox are both set or both clear, both raw values 0 and 1 are used.
            // Otherwise only the chosen direction is used.
            var types = filter.Inbox == filter.Outbox ? new short[] { 0, 1 } : new[] { (short)(filter.Inbox ? IoType.In : IoType.Out) };
            // A null date drops that bound, with the casts typing the null parameters. DateFrom is
            // inclusive and DateTo exclusive.
            DeleteMessages(filter.NodeId, "node_id = @node_id AND io_type = ANY(@types) AND (@date_from::timestamptz IS NULL OR date_msg >= @date_from)" +
                                          " AND (@date_to::timestamptz IS NULL OR date_msg < @date_to)",
                new object[] { "node_id", filter.NodeId, "types", types, "date_from", filter.DateFrom, "date_to", filter.DateTo },
                deleteFiles, false, out result);
        }

        /// <summary>
        /// Удаление выбранных сообщений; при deleteEvents удаляются и события этих сообщений
        /// </summary>
        public static void DeleteMessages(List<Message> messages, bool deleteFiles, bool deleteEvents, out Result result)
        {
            // The node for the follow-up request is taken from the first message. An empty list
            // deletes nothing and queues no request.
            DeleteMessages(messages.FirstOrDefault()?.NodeId, "id = ANY(@ids)", new object[] { "ids", messages.Select(m => m.DbId).ToArray() },
                deleteFiles, deleteEvents, out result);
        }

        private static void DeleteMessages(string nodeId, string condition, object[] values, bool deleteFiles, bool deleteEvents, out Result result)
        {
            var deleted = Run(out result, connection =>
            {
                // DELETE with RETURNING gives the guid and direction of each removed row in one
                // statement. No transaction spans this and the request below, so the deletion is
                // committed first.
                var list = Query(connection, $"DELETE FROM tr_msg_in WHERE {condition} RETURNING guid, io_type",
                    r => (guid: Get<string>(r, "guid"), inbox: Get<short>(r, "io_type") == (short)IoType.In), values);
                // Events are matched by msg_guid alone, without a node condition.
                if (deleteEvents && list.Count > 0)
                    Execute(connection, "DELETE FROM tr_events WHERE msg_guid = ANY(@guids)", "guids", list.Select(m => m.guid).ToArray());
                return list;
            });
            // The file request is queued only when the delete succeeded, deleteFiles is set and at
            // least one row was removed.
            if (!result.IsOk || !deleteFiles || deleted.Count == 0)
                return;
            // SaveRequest overwrites result, so the caller sees the outcome of queueing this
            // request. MsgIds joins the guids with ';', and Inbox and Outbox record which
            // directions were removed.
            SaveRequest(new Request
            {
                State = RequestState.New, Type = RequestType.DeleteFromService, NodeId = nodeId,
                Param = new Messages2Delete
                {
                    NodeId = nodeId, MsgIds = string.Join(";", deleted.Select(m => m.guid)),
                    Inbox = deleted.Any(m => m.inbox), Outbox = deleted.Any(m => !m.inbox)
                }
            }, out result);
        }

        #endregion
    }
}
