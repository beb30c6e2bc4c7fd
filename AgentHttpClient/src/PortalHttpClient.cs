/*
 * Provides synchronous access to a portal's REST API over HTTP. It can query message envelopes,
 * download message and receipt files into local folders, send messages with chunked file upload,
 * delete messages, and fetch the quota, task list and paged dictionaries. Each public method first
 * checks a flag on the current PortalConfig, then calls a private REST helper and turns any
 * exception into the out Result, so callers get null, false or 0 instead of an exception. Most
 * responses pass through CheckStatusCode, which maps HTTP statuses to RctException error codes and
 * tells config about 401 answers. Two lazily built HttpClient instances are kept: one for
 * receiving and deleting, and one for sending that is rebuilt after ten minutes; SetPortalConfig
 * disposes both when network settings change.
 */
using AgentCore;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Xml;

namespace AgentHttpClient
{
    public class PortalHttpClient
    {
        /// <summary>
        /// NLog logger for this class; several paths log through AnLogger instead, so messages from
        /// this class can land in two places.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("PortalHttpClient");
        /// <summary>
        ///  конфиг подключения
        /// </summary>
        private PortalConfig config;

        /// <summary>
        /// Подключение для основных работ, включая прием, и для oAuth авторизации
        /// </summary>
        private volatile HttpClient httpClientMain;

        /// <summary>
        /// Подключение для отправки
        /// </summary>
        private volatile HttpClient httpClient4Send;
        /// <summary>
        /// Holds the time httpClient4Send was created, and HttpClient4Send compares it with the
        /// clock to retire the client after ten minutes. It stays at MinValue until the first send
        /// client is built, but it is only read while that client is non-null.
        /// </summary>
        private DateTime sendClientStart = DateTime.MinValue;

        /// <summary>
        /// размер блока для отправки
        /// </summary>
        private const int ChunkSize = 1048576; // 1MB

        #region Interaction
        /// <summary>
        /// Swaps in a new configuration. Both clients are rebuilt only when IsNetworkDifferent
        /// reports a change. Otherwise they keep the proxy and Authorization header they were
        /// created with, because CreateHttpClient fixes those at creation time.
        /// </summary>
        public void SetPortalConfig(PortalConfig nConfig)
        {
            if (nConfig.IsNetworkDifferent(config))
            {
                // CancelHttpClient always returns null, so assigning its result clears the field
                // and the next call to HttpClientInstance or HttpClient4Send creates a fresh
                // client from the new config.
                httpClientMain = CancelHttpClient(httpClientMain);
                httpClient4Send = CancelHttpClient(httpClient4Send);
            }
            // The config is replaced after the clients are dropped, so any client created later
            // reads the new settings.
            config = nConfig;
        }
        
        /// <summary>
        /// Получение сообщений по фильтру
        /// возврат сообщений без данных
        /// </summary>
        /// <param name="messageFilter">фильтр для запроса</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public Message[] GetMessages(MessageFilter messageFilter, out Result result)
        {
            // result is assigned before any check, so the out parameter holds a Result on every
            // return path, including early exits.
            result = new Result();
            // && binds tighter than ||, so this rejects when the config is unauthorized, or when
            // receive is inactive and the filter is not a receipt check. For example,
            // CheckReceipt=true with ReceiveActive=false still goes on, unless the config is
            // unauthorized.
            if (config.IsUnathorized() || !messageFilter.CheckReceipt && !config.ReceiveActive)
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetReceiveState());
                return null;
            }

            try
            {
                // A filter for many messages goes to the paged list query; a single-message filter
                // fetches one envelope by id.
                if (!messageFilter.IsSingleMessage)
                {
                    return GetMessages(messageFilter);
                }
                else
                {
                    // Validates the id before it is placed into the URL; its RctException is
                    // caught below like any other failure.
                    CheckMessageId(messageFilter.MessageId);
                    // The single envelope is wrapped in a one-element array so both branches
                    // return the same shape.
                    return new Message[] { GetMessageRest(messageFilter.MessageId) };
                }
            }
            catch (Exception ex)
            {
                result.Set(ex);
                return null;
            }
        }

        /// <summary>
        /// Rejects a null or empty id and a non-GUID id with the same NoCheckMessageId code, but
        /// with different texts.
        /// </summary>
        private static void CheckMessageId(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                throw new RctException(ErrorCode.NoCheckMessageId, "Не задан идентификатор для проверки");
            }

            if (!Utils.IsGuid(messageId))
            {
                throw new RctException(ErrorCode.NoCheckMessageId, "Идентификатор для проверки имеет неверный формат");
            }
        }

        /// <summary>
        /// Загрузка данных сообщения
        /// </summary>
        /// <param name="message">сообщение, для которого выгружаются данные</param>
        /// <param name="destPath">каталог для временных файлов, конечным будет каталог <destpath>/<код отправителя>/<код получателя>/<код вида документа>/<код сообщения></param>
        /// <param name="fullReload">принудительная полная перезагрузка (если ранее была остановка)</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool LoadMessageData(Message message, string destPath, bool fullReload, out Result result)
        {
            // Only the unauthorized state is checked here, not ReceiveActive, so files can still
            // be loaded while receiving is switched off. true means every file of the message was
            // downloaded or was already present and matched.
            result = new Result();
            if (config.IsUnathorized())
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetReceiveState());
                return false;
            }

            try
            {
                // A failure on any file throws out of LoadMessageFiles, so the whole call reports
                // false even if some files were already written to disk.
                LoadMessageFiles(message, destPath, fullReload);
                return true;
            }
            catch (Exception ex)
            {
                result.Set(ex);
                return false;
            }
        }

        /// <summary>
        /// Загрузка данных квитанций сообщения
        /// </summary>
        /// <param name="message">сообщение, для которого выгружаются данные</param>
        /// <param name="destPath">каталог для временных файлов, конечным будет каталог <destpath>/<код отправителя>/<код получателя>/<код вида документа>/<код сообщения></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public void LoadMessageReceiptsData(Message message, string destPath, out Result result)
        {
            // Per-file download errors are only logged inside LoadMessageReceiptsFiles, so result
            // records only failures outside that per-file try. Examples are folder creation, path
            // checks and envelope writing.
            result = new Result();
            if (config.IsUnathorized())
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetReceiveState());
                return;
            }

            try
            {
                LoadMessageReceiptsFiles(message, destPath);
            }
            catch (Exception e)
            {
                result.Set(e);
            }
        }
        
        /// <summary>
        /// Запрос квоты
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public Quota GetQuota(out Result result)
        {
            result = new Result();
            // Gated by IsQuotaCheckActive alone; the unauthorized state is not checked here.
            if (!config.IsQuotaCheckActive)
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetQuotaCheckState());
                return null;
            }

            try
            {
                return GetProfileQuota();
            }
            catch (Exception e)
            {
                result.Set(e);
                return null;
            }
        }

        /// <summary>
        /// Удаление сообщения
        /// </summary>
        /// <param name="messageId">Id сообщения на портале</param>
        /// <param name="result"></param>
        /// <returns>0 - не задано, 1 - сообщение удалено</returns>
        public int DeleteMessage(string messageId, out Result result)
        {
            // The return value is 0 when the call is gated, when it fails and when the portal
            // answers NotFound or Forbidden, so callers must look at result to tell these cases
            // apart.
            result = new Result();
            if (config.IsUnathorized())
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetReceiveState());
                return 0;
            }

            try
            {
                return DeleteMessageRest(messageId);
            }
            catch (Exception e)
            {
                result.Set(e);
                return 0;
            }
        }

        /// <summary>
        /// Отправка сообщения
        /// </summary>
        /// <param name="message2Send">сообщение - для отправки</param>
        /// <param name="result"></param>
        /// <returns>null - ошибка/сообщение - отправленное сообщение</returns>
        public Message SendMessage(Message2Send message2Send, out Result result)
        {
            // Gated by IsSendActive; the ReceiveInactive code is reused to report that sending is
            // off.
            result = new Result();
            if (!config.IsSendActive)
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetSendState());
                return null;
            }
            
            try
            {
                // SendMessageRest creates the message, uploads its files and posts the final
                // request. It returns the created envelope, whose SendError is set if the final
                // step answered 500.
                Message message = SendMessageRest(message2Send.GetMessageOut());
                Message m = null;
                // Polls the message up to three times (i = 0, 1, 2) and returns the first state
                // that is no longer queued. With three queued answers, about three seconds pass
                // before falling through.
                for (int i = 0; i <= 2; i++)
                {
                    try
                    {
                        m = GetMessageRest(message.Id);
                        if (!m.Status.Equals(MessageStatus.queued.ToString()))
                        {
                            return m;
                        }
                        // The sleep also follows the third poll, before the code falls through to
                        // the delete below.
                        Thread.Sleep(1000);
                    }
                    catch (RctException e)
                    {
                        // Only MessageNotFound, which CheckStatusCode produces for HTTP 404, is
                        // handled here. The created envelope is returned with a GetRestError
                        // result that carries any SendError text. Other errors go to the outer
                        // catch.
                        if (!ErrorCode.MessageNotFound.Equals(e.Error))
                        {
                            throw;
                        }
                        result.Set(ErrorCode.GetRestError, "Ошибка при отправке: " + message.SendError);
                        return message;
                    }
                }
                // Reached only when all three polls returned the queued status.
                var msg = "Ошибка отправки сообщения '" + message.TaskIdStr + "': Status=draft.";
                AnLogger.Warn(msg + " Удаление сообщения.");
                
                // DeleteMessageRest returns 1 on success and 0 for NotFound or Forbidden. Other
                // statuses throw, and the outer catch sets result and returns null.
                if (DeleteMessageRest(message.Id) == 1)
                {
                    var msgDel = "Сообщение '" + message.TaskIdStr + "' удалено.";
                    AnLogger.Warn(msgDel);
                    result.Set(ErrorCode.GetRestError, msg + " " + msgDel + " Ошибка при отправке: " + message.SendError);
                }
                else
                {
                    result.Set(ErrorCode.SendError, msg + " Удалить сообщение не удалось, отправка прекращена. Ошибка при отправке: " + message.SendError);
                }

                // m holds the last polled envelope at this point, because each loop pass either
                // assigned it or left the method. That envelope is returned even though result
                // carries an error.
                return m ?? message;
            }
            catch (Exception e)
            {
                // Any exception, including one from the polling or the delete, ends in a null
                // return with the error in result.
                result.Set(e);
            }

            return null;
        }

        /// <summary>
        /// Получение списка активных задач 
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public Task[] GetTasks(out Result result)
        {
            // No config flag gates the task list; only the request itself can fail.
            result = new Result();
            try
            {
                return GetTasksReference();
            }
            catch (Exception e)
            {
                result.Set(e);
                return null;
            }
        }

        /// <summary>
        /// Получение списка доступных справочников порталов
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public DictionaryInfo[] GetDictionariesList(out Result result)
        {
            result = new Result();
            // Both dictionary operations share the IsDictionariesUpdateActive gate.
            if (!config.IsDictionariesUpdateActive)
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetDictionariesUpdateState());
                return null;
            }
            try
            {
                return GetDictionariesList();
            }
            catch (Exception e)
            {
                result.Set(e);
                return null;
            }
        }

        /// <summary>
        /// Загрузка справочника из портала
        /// </summary>
        /// <param name="dictionary">описание справочника, значения в элемент значений записи</param>
        /// <param name="result"></param>
        /// <returns></returns>
        public void GetDictionary(DictionaryInfo dictionary, out Result result)
        {
            result = new Result();
            if (!config.IsDictionariesUpdateActive)
            {
                result.Set(ErrorCode.ReceiveInactive, config.GetDictionariesUpdateState());
                return;
            }
            try
            {
                // Fills dictionary.Items in place; nothing is returned, so success shows only
                // through an empty result.
                GetDictionary(dictionary);
            }
            catch (Exception e)
            {
                result.Set(e);
            }
        }

        #endregion

        #region restCall

        /// <summary>
        /// упаковка данных для запроса в виде HttpContent (для JSON)
        /// </summary>
        /// <param name="data">объект, который отправляем</param>
        /// <returns>данные для отправки</returns>
        private static HttpContent WrapObject(object data)
        {
            // Serializes with Newtonsoft defaults and sends UTF-8 bytes, labelled application/json
            // with no charset parameter.
            var json = JsonConvert.SerializeObject(data);
            return new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(json))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
            };
        }

        /// <summary>
        /// формирование части файла
        /// </summary>
        /// <param name="filePart">текущий блок данных</param>
        /// <param name="fileSize">общий размер</param>
        /// <param name="partSize">размер блока данных</param>
        /// <param name="offset">смещение в файле для загрузки</param>
        /// <returns></returns>
        private static HttpContent WrapFilePart(byte[] filePart, long fileSize, int partSize, long offset)
        {
            // Sends only the first partSize bytes of the shared buffer. Content-Range has an
            // inclusive end: for a 2,500,000-byte file, the third chunk has offset 2097152 and
            // partSize 402848, which gives "bytes 2097152-2499999/2500000".
            return new ByteArrayContent(filePart, 0, partSize)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue("application/octet-stream"),
                    ContentLength = partSize,
                    ContentRange = new ContentRangeHeaderValue(offset, offset + partSize - 1, fileSize)
                }
            };
        }

        /// <summary>
        /// запрос одного сообщения
        /// </summary>
        /// <param name="messageId">Id запрашиваемого сообщения</param>
        /// <returns></returns>
        private Message GetMessageRest(string messageId)
        {
            // Uses the receive client through CallHttpClientGet, so a 401 may be retried once. A
            // 404 becomes ErrorCode.MessageNotFound in CheckStatusCode, and SendMessage relies on
            // that code.
            using (HttpResponseMessage response = CallHttpClientGet("/messages/" + messageId))
            {
                CheckStatusCode("Получение информации о сообщении", response);

                using (var contentTask = response.Content.ReadAsStringAsync())
                {
                    try
                    {
                        // Only parsing and Normalize are inside this try. A status error from
                        // CheckStatusCode keeps its own error code, while a bad body becomes
                        // GetMessageError.
                        return JsonConvert.DeserializeObject<Message>(contentTask.Result).Normalize();
                    }
                    catch (Exception e)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// отправка нового сообщения
        /// </summary>
        /// <param name="messageOut"></param>
        /// <returns></returns>
        private Message SendMessageRest(MessageOut messageOut)
        {
            // Runs the send protocol. It posts the envelope as JSON, matches each local file to
            // the file entry the portal registered, opens an upload session per file and PUTs the
            // file in chunks. If any of these steps fail, it deletes the half-built message.
            // Finally it posts an empty body to the message URL to submit it.
            Message messageNew;
            // The send client is fetched once and used for the whole sequence, so the ten-minute
            // rotation cannot swap clients in the middle of one message.
            var httpClient = HttpClient4Send();
            string url = config.Url + "/messages";
            // Send requests go straight through the send client, without the one-time 401 retry
            // that the receive helpers perform.
            using (var response = httpClient.PostAsync(url, WrapObject(messageOut)).Result)
            {
                CheckStatusCode("Ошибка создания сообщения", response);

                using (var contentTask = response.Content.ReadAsStringAsync())
                {
                    try
                    {
                        messageNew = JsonConvert.DeserializeObject<Message>(contentTask.Result).Normalize();
                    }
                    catch (Exception e)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала при создании сообщения", e.Message);
                    }
                }
            }

            try
            {
                foreach (FileOut fileOut in messageOut.Files)
                {
                    var fInfo = new System.IO.FileInfo(fileOut.FilePath);
                    // Matching uses the bare file name and a case-sensitive ordinal compare. If
                    // two local files share a name, both map to the first portal entry, and a
                    // missing entry aborts the send.
                    var fileNew = Array.Find(messageNew.Files, f => f.Name.Equals(fInfo.Name));
                    if (fileNew == null)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка регистрации на портале файла '" + fInfo.Name + "'");
                    }

                    // Records the local path on the portal's file entry, so the returned message
                    // points at the file that was sent.
                    fileNew.NameFull = fileOut.FilePath;
                    var fileOutInfo = new FileOutInfo(messageNew.Id, fileNew.Id);
                    // Starts the upload session; the JSON answer replaces url with the upload
                    // address, and all the PUTs for this file go there.
                    url = config.Url + "/messages/" + fileOutInfo.MsgId + "/files/" + fileOutInfo.FileId + "/createUploadSession";
                    using (var response = httpClient.PostAsync(url, WrapObject(fileOutInfo)).Result)
                    {
                        CheckStatusCode("Ошибка начала загрузки файла '" + fInfo.Name + "'", response);
                        using (var contentTask = response.Content.ReadAsStringAsync())
                        {
                            // This parse has no try of its own, so a malformed session answer
                            // reaches the outer catch and triggers the delete of the message.
                            url = JsonConvert.DeserializeObject<UploadSession>(contentTask.Result).UploadUrl;
                        }
                    }

                    using (System.IO.FileStream fileStream = System.IO.File.OpenRead(fileOut.FilePath))
                    {
                        int length;
                        long offset = 0;
                        // One 1 MB buffer is reused for every chunk of a file. Each PUT is awaited
                        // through .Result before the next Read overwrites the buffer.
                        var fileBuffer = new byte[ChunkSize];
                        // Read may return fewer than ChunkSize bytes, and length drives both
                        // Content-Length and the range. An empty file sends no PUT at all.
                        while ((length = fileStream.Read(fileBuffer, 0, fileBuffer.Length)) > 0)
                        {
                            // fileStream.Length is the full file size, which is used as the total
                            // in every chunk's Content-Range.
                            using (var content = WrapFilePart(fileBuffer, fileStream.Length, length, offset))
                            {
                                using (var response = httpClient.PutAsync(url, content).Result)
                                {
                                    CheckStatusCode("Ошибка загрузки файла '" + fInfo.Name + "'", response);
                                }
                            }
                            // The offset advances by the bytes actually read, so each range starts
                            // right after the previous one.
                            offset += length;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Deletes the message created above so no partly uploaded message stays on the
                // portal. This delete bypasses CallHttpClientDelete and CheckStatusCode.
                url = config.Url + "/messages/" + messageNew.Id;
                using (var response = httpClient.DeleteAsync(url).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // If the cleanup delete fails, the original error and the delete error are
                        // thrown together in an AggregateException.
                        throw new AggregateException(e, new RctException(ErrorCode.GetRestError, "Ошибка удаления неправильно загруженного сообщения '" + messageNew.Id + "' " + response.StatusCode, response.ReasonPhrase));
                    }
                }
                // A rethrow keeps the original exception and its stack once the cleanup has
                // succeeded.
                throw;
            }


            url = config.Url + "/messages/" + messageNew.Id;
            // The final POST has no body and only signals the portal to submit the message.
            using (var response = httpClient.PostAsync(url, null).Result)
            {
                // HTTP 500 is not thrown here. Its text is stored in SendError, and SendMessage
                // then polls the message to learn its real state.
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    // Заключительный запрос может приводить к Internal Server Error, затем сообщение уходит в черновики. Пытаемся проверить состояние сообщения
                    messageNew.SendError = "Ошибка на заключительном этапе отправки сообщения: " + string.Format("'{0}' {1} ", response.StatusCode, response.ReasonPhrase)
                                    + string.Format("({0})", response.Content.ReadAsStringAsync().Result);
                    AnLogger.Debug(messageNew.SendError);
                }
                else
                {
                    CheckStatusCode("Ошибка отправки сообщения '" + messageNew.Id + "'", response);
                }

            }

            return messageNew;
        }

        /// <summary>
        /// Запрос квоты
        /// </summary>
        /// <returns></returns>
        private Quota GetProfileQuota()
        {
            // Quota is deserialized without Normalize, unlike message envelopes.
            using (var response = CallHttpClientGet("/profile/quota"))
            {
                CheckStatusCode("Получение квоты", response);
                using (var contentTask = response.Content.ReadAsStringAsync())
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<Quota>(contentTask.Result);
                    }
                    catch (Exception e)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Запрос справочника тиов задач
        /// </summary>
        /// <returns></returns>
        private Task[] GetTasksReference()
        {
            // Same request, check and parse pattern as GetProfileQuota, for the /tasks list.
            using (var response = CallHttpClientGet("/tasks"))
            {
                CheckStatusCode("Получение списка задач", response);

                using (var contentTask = response.Content.ReadAsStringAsync())
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<Task[]>(contentTask.Result);
                    }
                    catch (Exception e)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Запрос списка справочников
        /// </summary>
        /// <returns></returns>
        private DictionaryInfo[] GetDictionariesList()
        {
            // Same pattern for the list of dictionaries; the entries are later passed one by one
            // to GetDictionary.
            using (var response = CallHttpClientGet("/dictionaries"))
            {
                CheckStatusCode("Получение списка справочников", response);

                using (var contentTask = response.Content.ReadAsStringAsync())
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<DictionaryInfo[]>(contentTask.Result);
                    }
                    catch (Exception e)
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала", e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// загрузка справочника
        /// </summary>
        /// <param name="dictionary"></param>
        private void GetDictionary(DictionaryInfo dictionary)
        {
            // Reads the dictionary page by page, starting at 1. The do-while always sends at least
            // one request, and the total page count is taken only from page 1. For example,
            // TotalPages=3 requests pages 1, 2 and 3 and appends their items in order;
            // TotalPages=0 stops after page 1.
            int totalPages = 0;
            int page = 1;
            var content = new List<Dictionary<string, string>>();
            do
            {
                using (var response = CallHttpClientGet("/dictionaries/" + dictionary.Id + "?page=" + page.ToString()))
                {
                    CheckStatusCode("Получение справочника", response);
                    using (var contentTask = response.Content.ReadAsStringAsync())
                    {
                        try
                        {
                            var dictP = JsonConvert.DeserializeObject<DictionaryP5>(contentTask.Result);
                            if (page == 1)
                            {
                                totalPages = dictP.PaginationInfo.TotalPages;
                            }

                            // Items gather in a local list, so a failure on any page leaves
                            // dictionary.Items as it was before.
                            content.AddRange(dictP.Items);
                        }
                        catch (Exception e)
                        {
                            throw new RctException(ErrorCode.GetMessageError, "Ошибка обработки ответа портала", e.Message);
                        }
                    }
                }
                page++;
            } while (page <= totalPages);

            // Items is replaced only after all pages succeed.
            dictionary.Items = content;
        }

        /// <summary>
        /// Запрос списка сообщений
        /// Интервал запроса - ограничен неделей
        /// </summary>
        /// <param name="messageFilter"></param>
        /// <returns></returns>
        private Message[] GetMessages(MessageFilter messageFilter)
        {
            // pageNum 0 means the first page has not been read yet. It becomes the page count from
            // the EPVV-TotalPages header, and the loop runs while Page <= pageNum.
            int pageNum = 0; // метка - всего страниц
            int totalSize = 0; 
            var list = new List<Message>();
            string msg = messageFilter.GetPeriodString();
            Log.Debug("Запрос сообщений за " + msg);
            // Paging drives the shared filter's Page property, which GetResquestString reads. It
            // is reset to 1 at the end on normal completion only.
            messageFilter.Page = 1;
            do
            {
                string queryString = messageFilter.GetResquestString();

                using (var response = CallHttpClientGet("/messages?" + queryString))
                {
                    CheckStatusCode("Получение списка сообщений", response);
                    // Totals are read only from the first response; later pages just append their
                    // bodies.
                    if (pageNum == 0)
                    {
                        // получение общей инфо по сообщениям за период
                        if (response.Headers.TryGetValues("EPVV-TotalPages", out IEnumerable<string> totalPagesEnum))
                        {
                            // If the header is missing or not a number, pageNum stays 0, so after
                            // page 1 the loop ends because 2 <= 0 is false.
                            int.TryParse(totalPagesEnum.First(), out pageNum);
                        }

                        if (response.Headers.TryGetValues("EPVV-Total", out IEnumerable<string> totalSizeEnum))
                        {
                            int.TryParse(totalSizeEnum.First(), out totalSize);
                        }

                        Log.Debug(string.Format("За {0} сообщений на портале: {1}, страниц: {2}", msg, totalSize, pageNum));
                        
                        // A missing or zero EPVV-Total ends the loop before the body is read. The
                        // count check below then passes with 0 == 0, so an empty array is
                        // returned.
                        if (totalSize == 0)
                        {
                            // сообщений нет
                            break;
                        }
                    }

                    using (var contentTask = response.Content.ReadAsStringAsync())
                    {
                        list.AddRange(JsonConvert.DeserializeObject<Message[]>(contentTask.Result));
                    }
                }
                
                // The increment happens after the body is read, so the condition compares the next
                // page number with the total. With 3 pages, pages 1, 2 and 3 are read.
                messageFilter.Page++;

            } while (messageFilter.Page <= pageNum);
            messageFilter.Page = 1;

            msg = "конвертов сообщений за " + msg + ", "
                  + "найдено: " + totalSize + ", "
                  + "загружено: " + list.Count;

            // The count from the header must equal the envelopes actually collected. For example,
            // EPVV-Total=250 over pages of 100, 100 and 50 passes; any other count throws
            // GetMessageError.
            if (totalSize != list.Count)
            {
                throw new RctException(ErrorCode.GetMessageError, "GetMessages", "Ошибка загрузки " + msg);
            }
            Log.Debug("Завершена загрузка " + msg);

            // Normalize runs only after the count check passes, so a failed load normalizes
            // nothing.
            foreach (Message message in list)
            {
                message.Normalize();
            }
            return list.ToArray();
        }

        /// <summary>
        /// Never returns on failure. A success status clears the unauthorized state in config; any
        /// other status reads the body, blocking, and throws an RctException whose code is chosen
        /// by the status.
        /// </summary>
        private void CheckStatusCode(string source, HttpResponseMessage result)
        {
            if (result.IsSuccessStatusCode)
            {
                config.UnathorizedClear();
                return;
            }

            string body = result.Content.ReadAsStringAsync().Result;
            switch (result.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    // Records the 401 in config before throwing. CallHttpClientGet and
                    // CallHttpClientDelete read config.HasUnathorized to decide whether to retry.
                    config.UnathorizedHappens();
                    throw new RctException(ErrorCode.Unathorized, source + ". " + config.UnathorizedDesc + " "
                                                + string.Format("'{0}' {1} ({2})", result.StatusCode, result.ReasonPhrase,
                                                    body), result.ToString());

                case HttpStatusCode.NotFound:
                    // NotFound gets its own code, MessageNotFound, which SendMessage's polling
                    // catches by that code.
                    throw new RctException(ErrorCode.MessageNotFound, source + ". Не найден объект с указанным идентификатором",
                                                result.ReasonPhrase);

                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.Gone: // на сообщении статус final - нет доступа, возвращается при запросе квитанций
                case HttpStatusCode.RequestedRangeNotSatisfiable: // поврежденный или с битым адресом файл
                    // Request and access errors, including Gone on final messages and 416 on
                    // damaged files, share GetMessageError.
                    throw new RctException(ErrorCode.GetMessageError, string.Format("{0}. Ошибка выполнения запроса: '{1}' {2} ({3})", source, result.StatusCode, result.ReasonPhrase, body), result.ToString());

                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.LengthRequired:
                case HttpStatusCode.RequestEntityTooLarge:
                // HTTP 422 is written as a cast because it is matched by number. It is grouped
                // with other rejections of the sent content under SendError.
                case (HttpStatusCode)422:
                    throw new RctException(ErrorCode.SendError, string.Format("{0}: '{1}' {2} ({3})", source, result.StatusCode, result.ReasonPhrase, body), result.ToString());

                default:
                    // Every other status, 5xx included, becomes GetRestError, with the status,
                    // reason and body in the text.
                    throw new RctException(ErrorCode.GetRestError, 
                                                string.Format("{0}. Ошибка выполнения запроса: '{1}' {2} ({3})", source,
                                                    result.StatusCode,
                                                    result.ReasonPhrase, body),
                                                result.ToString());
            }
        }

        #endregion

        #region fileload-n-store  

        #region templates
        /// <summary>
        /// загрузка файла сообщения во временный файл
        /// </summary>
        /// <param name="file"></param>
        /// <param name="messageId"></param>
        /// <param name="localPath"></param>
        private void LoadFile(Files file, string messageId, string localPath)
        {
            // ResponseHeadersRead makes the call return once headers arrive, so the file is
            // streamed to disk rather than buffered in memory. File.Create overwrites any file
            // already at localPath.
            var requestUrl = "/messages/" + messageId + "/files/" + file.Id + "/download";
            using (HttpResponseMessage response = CallHttpClientGet(requestUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                CheckStatusCode("Загрузка файла '" + file.Name + "' для сообщения '" + messageId + "'", response);
                
                using (System.IO.Stream contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                {
                    using (var fileStream = System.IO.File.Create(localPath))
                    {
                        contentStream.CopyToAsync(fileStream).GetAwaiter().GetResult();
                        // NameFull is set only after the copy finishes, so the caller's
                        // CheckFileSame compares the file just written.
                        file.NameFull = localPath;
                        Log.Debug("Файл:'" + file.Name + "' загружен в '" + localPath + "'");
                    }
                }
            }
        }

        /// <summary>
        /// загрузка файла квитанции во временный файл
        /// </summary>
        /// <param name="file">информация для файла квитанции</param>
        /// <param name="messageId">код сообщения в портале</param>
        /// <param name="receiptId">код квитанции в портале</param>
        private void LoadFileForReceipt(Files file, string messageId, string receiptId)
        {
            // Writes to file.NameFull, which the caller must set first; LoadMessageReceiptsFiles
            // does so through FormatTempFileName.
            var requestUrl = "/messages/" + messageId + "/receipts/" + receiptId + "/files/" + file.Id + "/download";
            using (HttpResponseMessage response = CallHttpClientGet(requestUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                CheckStatusCode("Загрузка файла '" + file.Name + "' для сообщения '" + messageId + "'", response);

                using (System.IO.Stream contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                {
                    using (var fileStream = System.IO.File.Create(file.NameFull))
                    {
                        contentStream.CopyToAsync(fileStream).GetAwaiter().GetResult();
                    }
                }
            }
        }

        /// <summary>
        /// формирование имени временного файла
        /// </summary>
        /// <param name="messageFolder"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string FormatTempFileName(string messageFolder, Files file)
        {
            // Path.Combine returns file.Name itself when that name is rooted. The check that
            // follows rejects such names, as well as names that climb out of the folder with "..".
            var path = System.IO.Path.Combine(messageFolder, file.Name);
            EnsureInsideFolder(messageFolder, path);
            return path;
        }

        /// <summary>
        /// проверка, что путь находится внутри каталога
        /// </summary>
        /// <param name="folder">каталог</param>
        /// <param name="path">проверяемый путь</param>
        private static void EnsureInsideFolder(string folder, string path)
        {
            // An empty or null folder is treated as the current directory. For example, folder
            // C:\tmp\msg with name ..\x.txt resolves to C:\tmp\x.txt, which lacks the prefix
            // C:\tmp\msg\ and throws. A path equal to the folder itself is also rejected, because
            // it has no trailing separator.
            var baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // A trailing separator is added so that a sibling such as "abc2" does not pass the
            // check for folder "abc". The comparison ignores case, matching Windows paths.
            // The path already holds the folder, so it is resolved as it will be opened.
            var prefix = baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(path);
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new RctException(ErrorCode.GetMessageError, "Недопустимое имя файла '" + path + "'");
            }
        }
        #endregion

        #region Files  
        /// <summary>
        /// Создание каталога для загрузки файлов квитанции
        /// </summary>
        /// <param name="messageFolder">каталог сообщения, в который запись записывает свои файлы</param>
        /// <param name="receipt"></param>
        /// <param name="count">порядковый номер обработки файлов квитанции для определения последовательности</param>
        /// <returns></returns>
        private static string CreateReceiptFolder(string messageFolder, Receipt receipt, int count)
        {
            // Folder names look like "03_<status>_<id>". D2 zero-pads the count, so folders sort
            // in processing order up to 99, and 100 gives three digits. The name also goes through
            // the same containment check as file names.
            var path = System.IO.Path.Combine(messageFolder, count.ToString("D2") + "_" + receipt.Status + "_" + receipt.Id);
            EnsureInsideFolder(messageFolder, path);
            if (!System.IO.Directory.Exists(path))
            {
                // CreateDirectory is called only when the folder is missing; an existing folder is
                // reused along with any files already in it.
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// проставление полной информации о сообщении
        /// </summary>
        /// <param name="name">файл с данными о сообщении</param>
        /// <param name="message">информация сообщения</param>
        private static void GetMessageExtInfo(string name, Message message)
        {
            // Reads the whole file as text and parses it with XmlDocument; malformed XML throws,
            // and LoadMessageFiles wraps that as a file load error.
            var xmlFile = new XmlDocument();
            xmlFile.Load(new System.IO.StringReader(System.IO.File.ReadAllText(name)));
            var headers = xmlFile.GetElementsByTagName("header");
            if (headers.Count < 1)
            {
                return; // ошибка в xml или файл не того типа
            }
            // Only the first "header" element found anywhere in the document is used.
            var headerFile = headers[0];
            // A missing attribute sets From or To to null, replacing whatever the envelope held
            // before.
            message.From = headerFile.Attributes?.GetNamedItem("from_organization")?.Value;
            message.To = headerFile.Attributes?.GetNamedItem("to_organization")?.Value;
        }

        /// <summary>
        /// Запись временного файла для сообщения 
        /// </summary>
        /// <param name="messageFolder"></param>
        /// <param name="message"></param>
        private static void WriteMessageEnvFile(string messageFolder, Message message)
        {
            // The envelope file is named message_<id>.xml inside the message folder. It is
            // rewritten on each call, so it reflects the message object as it is at that moment.
            var fileName = System.IO.Path.Combine(messageFolder, "message_" + message.Id + ".xml");
            Log.Debug("Сохраняем конверт сообщения, файл=" + fileName);
            FileUtils.WriteObjectFileXml(fileName, message, typeof(Message), true);
        }

        /// <summary>
        /// загрузка файлов сообщения
        /// </summary>
        /// <param name="message">информация о сообщении в виде конверта</param>
        /// <param name="destPath">каталог для временных файлов, конечным будет каталог <destpath>/<код отправителя>/<код получателя>/<код вида документа>/<код сообщения></param>
        /// <param name="fullReload">принудительная полная перезагрузка (если ранее была остановка)</param>
        private void LoadMessageFiles(Message message, string destPath, bool fullReload)
        {
            // Downloads every file of the message into its folder, verifying each with
            // FileUtils.CheckFileSame. It counts the files loaded and pulls From and To out of
            // passport.xml. The first failure aborts the rest.
            Log.Debug("Загрузка файлов сообщения '" + message.TaskIdStr + "'");

            // The counter restarts at 0, so it reflects only this run, skipped files included.
            message.FilesLoaded = 0;
            var messageFolder = FileUtils.CreateMessageFolder(destPath, message.Id);
            WriteMessageEnvFile(messageFolder, message);
            
            foreach (Files file in message.Files)
            {
                // Unless fullReload is set, a file already marked local that still matches is
                // counted and skipped without downloading it again.
                if (!fullReload && file.IsLocal && FileUtils.CheckFileSame(file))
                {
                    Log.Debug("Файл уже есть, пропускаем, файл=" + file.NameFull);
                    message.FilesLoaded++; 
                    file.HasData = true; 
                    continue; 
                } // если файл уже есть, то не забираем его снова, только проверяем размер
                
                // The path check runs outside the try below, so a rejected file name throws its
                // own RctException without the wrapping message.
                var localPath = FormatTempFileName(messageFolder, file);
                try
                {
                    LoadFile(file, message.Id, localPath);
                    // LoadFile has just pointed NameFull at the new file, so this check runs on
                    // the fresh download.
                    if (!FileUtils.CheckFileSame(file))
                    {
                        throw new RctException(ErrorCode.GetMessageError, "Ошибка загрузки файла",
                            "Ошибка загрузки файла '" + file.Name + "', не совпадает размер.");
                    }

                    file.HasData = true;
                    message.FilesLoaded++;

                    // по файлу преамбулы - определяем, от кого и кому сообщение
                    if (("passport.xml").Equals(file.Name.ToLower()))
                    {
                        GetMessageExtInfo(localPath, message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    // Any failure on a file aborts the whole message. Files downloaded earlier
                    // stay on disk with HasData set.
                    throw new RctException(ErrorCode.GetMessageError, "Ошибка загрузки файла '" + file.Name + "'", ex.Message);
                }
            }

            // Files that were skipped because they were already present also count, so a message
            // whose files were all on disk still gets IsNewFlag=true.
            message.IsNewFlag = message.FilesLoaded > 0; /* пустых конвертов не бывает, значит, если не загружено файлов - ничего не делали */
        }

        /// <summary>
        /// Загрузка файлов квитанций для сообщения
        /// </summary>
        /// <param name="message">сообщение - контейнер для квитанции(ий)</param>
        /// <param name="destPath">основной каталог для загрузки файлов</param>
        private void LoadMessageReceiptsFiles(Message message, string destPath)
        {
            // Processes each receipt in turn. It writes the receipt envelope, downloads files that
            // are missing or differ, and rewrites the envelope with the updated counts. A failed
            // file is logged and left for a later call.
            Log.Debug("Загрузка файлов квитанций для сообщения '" + message.TaskIdStr + "'");

            // пересоздаем конверт для сообщения
            var messageFolder = FileUtils.CreateMessageFolder(destPath, message.Id);
            WriteMessageEnvFile(messageFolder, message);
            
            // Numbering starts at 1 and is post-incremented, so the first receipt folder is
            // "01_...". The numbering follows the order of message.Receipts.
            int i = 1;
            // по одному стораем файлы квитанций в каталоги квитанций
            foreach (Receipt receipt in message.Receipts)
            {
                String receiptFolder = CreateReceiptFolder(messageFolder, receipt, i++);

                var fileName = System.IO.Path.Combine(receiptFolder, "receipt_" + receipt.Id + ".xml");
                // The receipt envelope is written here only if it does not exist yet; it is
                // rewritten below after the downloads.
                if (!System.IO.File.Exists(fileName))
                {
                    Log.Debug("Сохраняем конверт квитанции, файл=" + fileName);
                    FileUtils.WriteObjectFileXml(fileName, receipt, typeof(Receipt), true);
                }

                // A receipt whose FilesLoaded already equals its file count is skipped entirely,
                // including the envelope rewrite at the end.
                if (receipt.Files.Length == receipt.FilesLoaded) {continue;}
                Log.Debug("Загрузка файлов для квитанции '" + receipt.Status + ":Id=" + receipt.Id + "'");
                // загружаем файлы данных в каталог квитанции
                foreach (Files file in receipt.Files)
                {
                    // A file already marked local that still matches is skipped without
                    // incrementing FilesLoaded, unlike the branch below.
                    if (file.IsLocal && FileUtils.CheckFileSame(file))
                    {
                        Log.Debug("Файл уже есть, пропускаем, файл=" + file.NameFull);
                        continue;
                    }

                    // The path is moved into the receipt folder and checked against it before the
                    // on-disk comparison.
                    file.NameFull = FormatTempFileName(receiptFolder, file);
                    // A file already present at the computed path and matching is marked local and
                    // counted, even if it was not flagged IsLocal before.
                    if (FileUtils.CheckFileSame(file))
                    {
                        Log.Debug("Файл уже есть, пропускаем, файл=" + file.NameFull);
                        file.IsLocal = file.HasData = true; 
                        receipt.FilesLoaded++;
                        continue;
                    }

                    try
                    {
                        LoadFileForReceipt(file, message.Id, receipt.Id);
                        
                        if (!FileUtils.CheckFileSame(file))
                        {
                            throw new RctException(ErrorCode.GetMessageError, "Ошибка загрузки файла",
                                "Ошибка квитанции загрузки файла '" + file.Name + "', не совпадает размер.");
                        }
                        file.IsLocal = file.HasData = true;
                        receipt.FilesLoaded++;
                        Log.Debug("Файл квитанции '" + file.Name + "' загружен в '" + file.NameFull + "'");
                    } catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }

                Log.Debug("Обновляем конверт квитанции, файл=" + fileName);
                // Rewrites the envelope so FilesLoaded, IsLocal and NameFull are saved for the
                // next run.
                FileUtils.WriteObjectFileXml(fileName, receipt, typeof(Receipt), true);
            }
        }

        #endregion
        #region message-delete
        /// <summary>
        /// Удаление сообщения на в-ФК РВ
        /// </summary>
        /// <param name="messageId">Id сообщения, которое будем удалять</param>
        /// <returns>1 - успешно, 0 - сообщение не найдено или доступ запрещен; при иной ошибке - исключение</returns>
        private int DeleteMessageRest(string messageId)
        {
            // Uses CallHttpClientDelete rather than CheckStatusCode. A success here does not clear
            // the unauthorized state in config, and a 401 does not record one.
            using (HttpResponseMessage response = CallHttpClientDelete("/messages/" + messageId))
            {
                if (response.IsSuccessStatusCode)
                {
                    return 1;
                }
                
                // NotFound and Forbidden are logged as warnings and reported as 0; any other
                // failure status throws.
                if (HttpStatusCode.NotFound == response.StatusCode || HttpStatusCode.Forbidden == response.StatusCode)
                {
                    Log.Warn(string.Format("Cообщение не удалено '{0}': {1} ({2})", messageId, response.StatusCode, response.ReasonPhrase));
                    return 0;
                }
                // Throws a plain Exception, not an RctException, so callers that catch only
                // RctException do not see it.
                throw new Exception(string.Format("{0} ({1})", response.StatusCode, response.ReasonPhrase));
            }
        }

        #endregion

        #region httpclient-templs
        /// <summary>
        /// Выполнение запроса GET, если возникла ошибка - пробуем переустановить HttpClient и повторяем запрос (ошибка проходит)
        /// </summary>
        /// <param name="requestUrl"></param>
        /// <param name="option"></param>
        private HttpResponseMessage CallHttpClientGet(string requestUrl, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
        {
            // Sends a GET through the receive client. When a 401 arrives and config.HasUnathorized
            // is false, it disposes that response, drops the client and sends the request once
            // more on a fresh client. The second response is returned as it is, for
            // CheckStatusCode to judge.
            var url = config.Url + requestUrl;
            // Blocking on .Result means a network failure surfaces as an AggregateException, which
            // the public methods catch into result.
            var response = HttpClientInstance().GetAsync(url, option).Result;

            // When config already reports HasUnathorized, the first response is returned without a
            // retry, so a lasting 401 costs only one request per call.
            if (config.HasUnathorized)
            {
                return response;
            }
            // если получили 401, то перепроверяем - так как иногда возникает с чего-то!

            if (!HttpStatusCode.Unauthorized.Equals(response.StatusCode))
            {
                return response;
            }

            AnLogger.Debug(string.Format("Ошибка запроса {0}:\n{1}.\nСброс соединения", url, response));
            response.Dispose();
            // Dropping the shared receive client affects every caller, since the next
            // HttpClientInstance call builds a new one from the current config.
            httpClientMain = CancelHttpClient(httpClientMain);
            return HttpClientInstance().GetAsync(url, option).Result;
        }

        /// <summary>
        /// Выполнение запроса DELETE, если возникла ошибка - пробуем переустановить HttpClient и повторяем запрос (ошибка проходит)
        /// </summary>
        private HttpResponseMessage CallHttpClientDelete(string requestUrl)
        {
            // Same single-retry logic on 401 as CallHttpClientGet, for DELETE requests.
            var url = config.Url + requestUrl;
            var response = HttpClientInstance().DeleteAsync(url).Result;
            if (config.HasUnathorized)
            {
                return response;
            }
            // если получили 401, то перепроверяем еще раз - так как иногда возникает с чего-то!
            if (!HttpStatusCode.Unauthorized.Equals(response.StatusCode))
            {
                return response;
            }

            AnLogger.Debug(string.Format("Ошибка запроса {0}:\n{1}.\nСброс соединения", url, response));
            response.Dispose();
            httpClientMain = CancelHttpClient(httpClientMain);
            return HttpClientInstance().DeleteAsync(url).Result;
        }

        /// <summary>
        /// сброс подключения
        /// </summary>
        private static HttpClient CancelHttpClient(HttpClient httpClient)
        {
            // A null client is a no-op. Pending requests are cancelled before disposal, so their
            // awaiting callers get a cancellation error.
            if (httpClient == null) { return null; }
            httpClient.CancelPendingRequests();
            httpClient.Dispose();
            return null;
        }

        /// <summary>
        /// Builds the receive client lazily from the current config and reuses it until
        /// SetPortalConfig or a 401 retry clears the field.
        /// </summary>
        private HttpClient HttpClientInstance()
        {
            if (httpClientMain == null)
            {
                AnLogger.Debug("Создание соединения для приема");
                httpClientMain = CreateHttpClient(config);
            }
            return httpClientMain;
        }

        private HttpClient HttpClient4Send()
        {
            // The ten-minute age check is made only when a client is requested. A client handed
            // out just before the limit stays in use for the whole send.
            if (httpClient4Send != null && sendClientStart.AddMinutes(10) < DateTime.Now)
            {
                httpClient4Send = CancelHttpClient(httpClient4Send);
            }
            if (httpClient4Send == null)
            {
                AnLogger.Debug("Создание соединения для отправки");
                httpClient4Send = CreateHttpClient(config);
                // The start time is stamped only when a new client is created, so reusing the
                // client does not extend its lifetime.
                sendClientStart = DateTime.Now;
            }
            return httpClient4Send;
        }

        private static HttpClient CreateHttpClient(PortalConfig config)
        {
            try
            {
                // This sets the process-wide ServicePointManager protocol list each time a client
                // is built, which also affects other connections in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                HttpClient httpClient;
                if (config.UseProxy)
                {
                    // The second argument, false, is BypassOnLocal, so local addresses also go
                    // through the proxy.
                    var proxy = new WebProxy(config.ProxyUrl, false);
                    // Proxy credentials are set only when both the user name and the password are
                    // non-empty; otherwise the proxy is used without credentials.
                    if (!string.IsNullOrEmpty(config.ProxyUserName) && !string.IsNullOrEmpty(config.ProxyPassword))
                    {
                        proxy.UseDefaultCredentials = false; // !!! по другому не работает
                        proxy.Credentials = new NetworkCredential(config.ProxyUserName, config.ProxyPassword);
                    }

                    httpClient = new HttpClient(new HttpClientHandler
                    {
                        Proxy = proxy,
                        PreAuthenticate = true,
                        UseDefaultCredentials = false // !!! по другому не работает
                    });
                }
                else
                {
                    httpClient = new HttpClient();
                }
                // The Basic credentials from config.AuthStr stay fixed for the client's lifetime;
                // a new AuthStr takes effect only when the client is recreated.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", config.AuthStr);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                // A fixed browser User-Agent is sent on every request from both clients.
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:68.0) Gecko/20100101 Firefox/68.0");

                return httpClient;
            }
            catch (Exception e)
            {
                // The error is logged here and then rethrown unchanged to the calling REST helper.
                Log.Error(e, "Ошибка создания подключения (HttpClient)");
                throw;
            }
        }

        #endregion
        #endregion
    }
}
