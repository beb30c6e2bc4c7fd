/*
 * Describes an outgoing message, read from an envelope file or a Send task, and turns it into the
 * JSON body that creates a message on the portal. CheckMessageBeforeSend is meant to run first,
 * because GetMessageOut builds a FileOut per path and each FileOut reads its file size from disk
 * when constructed. After sending, the portal's reply is kept in the message property. ToString
 * and the request's message-Id lookup prefer that reply over LocalGuid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace AgentCore
{
    /// <summary>
    /// Конверт сообщения для отправки (файл *.xml в папке out или задание Send)
    /// </summary>
    public class Message2Send : XmlSerializible<Message2Send>
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string TaskName { get; set; }
        public string CorrelationId { get; set; }
        public string[] FilePaths { get; set; }
        public DateTime? Time2Send { get; set; }
        public string LocalGuid { get; set; }
        public string EnvelopeFileName { get; set; }
        /// <summary>
        /// This is a plain field, not a property; HasEnvelopeFile depends on it being non-empty.
        /// </summary>
        public string EnvelopePath;
        public bool DataSent { get; set; }
        public bool DataSaved { get; set; }
        public int AttemptCount { get; set; }
        public DateTime? TimeSent { get; set; }
        public string ErrorInfo { get; set; }
        /// <summary>
        /// Отправленное сообщение (ответ портала)
        /// </summary>
        public Message message { get; set; }

        public bool HasEnvelopeFile => !string.IsNullOrEmpty(EnvelopePath);

        /// <summary>
        /// Проверка конверта до отправки: задача и файлы заданы, файлы есть
        /// </summary>
        public void CheckMessageBeforeSend(ref Result result)
        {
            // A message that was already sent skips validation entirely, so a retry after a
            // successful upload is not blocked by files removed since.
            if (DataSent)
                return;
            // Checks stop at the first problem found: missing task, then an empty path list, then
            // missing files.
            if (string.IsNullOrEmpty(TaskName))
                result.Set(ErrorCode.Validation, "Не задана задача сообщения");
            else if (FilePaths == null || FilePaths.Length == 0)
                result.Set(ErrorCode.Validation, "Не заданы файлы сообщения");
            else
            {
                // Every absent path is collected and joined with newlines as the error detail, so
                // one error lists all missing files.
                var missing = FilePaths.Where(p => !File.Exists(p)).ToArray();
                if (missing.Length > 0)
                    result.Set(ErrorCode.Validation, "Не найдены файлы сообщения", string.Join("\n", missing));
            }
        }

        public MessageOut GetMessageOut()
        {
            // FilePaths must be non-null here, and each path becomes a FileOut that reads file
            // metadata immediately.
            return new MessageOut
            {
                Task = TaskName,
                CorrelationId = CorrelationId,
                Title = Title,
                Text = Text,
                Files = FilePaths.Select(p => new FileOut(p)).ToList()
            };
        }

        public override string ToString()
        {
            // E.g. Title "Report", TaskName "T1" and two paths give "'Report' (T1), файлов: 2,
            // Guid=" followed by LocalGuid. The portal Id is appended once a reply is stored.
            return $"'{Title}' ({TaskName}), файлов: {FilePaths?.Length ?? 0}, Guid={LocalGuid}" +
                   (message != null ? $", Id={message.Id}" : "");
        }
    }

    /// <summary>
    /// Новое сообщение для POST /messages
    /// </summary>
    public class MessageOut
    {
        public string Task { get; set; }
        public string CorrelationId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public List<FileOut> Files { get; set; }
    }

    public class FileOut
    {
        /// <summary>
        /// The local path is excluded from the serialized JSON; only name, encryption flag, signed
        /// file name and size are sent.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; }
        public string Name { get; }
        public bool Encrypted { get; }
        public string SignedFile { get; }
        public long Size { get; }

        /// <summary>
        /// *.enc - зашифрованный файл, *.sig - подпись файла с тем же именем без .sig
        /// </summary>
        public FileOut(string filePath)
        {
            FilePath = filePath;
            Name = Path.GetFileName(filePath);
            // Both flags come from the file name only, never from the file's content.
            Encrypted = Name.EndsWith(".enc", StringComparison.OrdinalIgnoreCase);
            // The 4-character ".sig" suffix is stripped: "data.xml.sig" gives "data.xml", and any
            // other name gives null.
            SignedFile = Name.EndsWith(".sig", StringComparison.OrdinalIgnoreCase) ? Name.Substring(0, Name.Length - 4) : null;
            // FileInfo.Length throws if the file does not exist when the FileOut is constructed.
            Size = new FileInfo(filePath).Length;
        }
    }

    public class FileOutInfo
    {
        public string MsgId { get; }
        public string FileId { get; }

        public FileOutInfo(string msgId, string fileId)
        {
            MsgId = msgId;
            FileId = fileId;
        }
    }

    public class UploadSession
    {
        public string UploadUrl { get; set; }
        public DateTime ExpirationDateTime { get; set; }
    }
}
