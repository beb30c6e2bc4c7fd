/*
 * Static helpers that manage an agent's message files on disk: they create and delete per-message
 * folders, write objects as XML without a BOM, move files, and copy a message's downloaded files
 * to one or more target folders. CopyMessageFiles uses CheckFileSame to choose which files to copy
 * and ApplyPathPatterns to expand placeholders in each target path. Copy and move failures are
 * logged through AnLogger and returned as false rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace AgentCore
{
    public static class FileUtils
    {
        /// <summary>
        /// Создание каталога сообщения baseFolder/messageId
        /// </summary>
        /// <param name="safeName">заменить недопустимые в имени символы на '_'</param>
        public static string CreateMessageFolder(string baseFolder, string messageId, bool safeName = false)
        {
            // Each invalid character becomes one underscore, so "a/b" becomes "a_b" and two
            // invalid characters in a row give two underscores.
            var name = safeName ? string.Join("_", messageId.Split(Path.GetInvalidFileNameChars())) : messageId;
            var path = Path.Combine(baseFolder, name);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Запись объекта в XML-файл; существующий файл перезаписывается только при overwrite
        /// </summary>
        public static void WriteObjectFileXml(string fileName, object obj, Type type, bool overwrite = false)
        {
            // Without overwrite, an existing file is left as it is and the method returns
            // silently, so the caller cannot tell whether anything was written.
            if (!overwrite && File.Exists(fileName))
                return;
            using (var writer = new StreamWriter(fileName, false, new UTF8Encoding(false)))
                new XmlSerializer(type).Serialize(writer, obj);
        }

        /// <summary>
        /// Локальный файл есть и его размер совпадает с размером на портале
        /// </summary>
        public static bool CheckFileSame(Files file)
        {
            // Only the byte length is compared, so a local file with different content but the
            // same size still counts as the same.
            return !string.IsNullOrEmpty(file.NameFull) && File.Exists(file.NameFull) &&
                   new FileInfo(file.NameFull).Length == file.Size;
        }

        /// <summary>
        /// Копирование загруженных файлов сообщения в каждый из путей copyPath (через ';'),
        /// в путях допускаются шаблоны MessageRule.GetPatternsInfo()
        /// </summary>
        public static bool CopyMessageFiles(Message message, string copyPath, string workerName)
        {
            var ok = true;
            // Each target is handled on its own, and empty segments such as in "a;;b" are skipped.
            // One failing target only sets ok to false and does not stop the others. The result is
            // true when copyPath has no entries.
            foreach (var pathPattern in copyPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var folder = ApplyPathPatterns(pathPattern.Trim(), message);
                    Directory.CreateDirectory(folder);
                    foreach (var file in message.Files)
                    {
                        // Files that are missing locally or have the wrong size are skipped
                        // without affecting the result.
                        if (!CheckFileSame(file)) continue;
                        File.Copy(file.NameFull, Path.Combine(folder, file.Name), true);
                    }
                    AnLogger.Info($"{workerName} файлы сообщения {message.TaskIdStr} скопированы в '{folder}'");
                }
                catch (Exception e)
                {
                    ok = false;
                    AnLogger.Error(false, $"{workerName} ошибка копирования файлов сообщения {message.TaskIdStr} в '{pathPattern}'", e);
                }
            }
            return ok;
        }

        /// <summary>
        /// Шаблоны пути: {task} - задача, {date} - дата сообщения (yyyy-MM-dd), {id} - Id сообщения
        /// </summary>
        public static string ApplyPathPatterns(string path, Message message)
        {
            // A null task name or Id becomes empty. For example, "out/{task}/{id}" with TaskName
            // "Inv" and Id "42" gives "out/Inv/42". The date is converted to local time first, so
            // the day can differ from the UTC day.
            return path.Replace("{task}", message.TaskName ?? "")
                .Replace("{date}", message.CreationDate.ToLocalTime().ToString("yyyy-MM-dd"))
                .Replace("{id}", message.Id ?? "");
        }

        public static void WriteFile(string path, string text)
        {
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Перенос файла в каталог (под новым именем, если задано); существующий файл заменяется
        /// </summary>
        public static bool MoveFileToFolder(string filePath, string folder, string newFileName, out string newPath, out string fileName)
        {
            fileName = Path.GetFileName(filePath);
            // Both out values are assigned before the try block, so the caller gets them even when
            // the move fails.
            newPath = Path.Combine(folder, newFileName ?? fileName);
            try
            {
                Directory.CreateDirectory(folder);
                // The destination is deleted first because File.Move throws when the target
                // already exists.
                if (File.Exists(newPath))
                    File.Delete(newPath);
                File.Move(filePath, newPath);
                return true;
            }
            catch (Exception e)
            {
                AnLogger.Error(false, $"Ошибка переноса файла '{filePath}' в '{folder}'", e);
                return false;
            }
        }

        public static void DeleteMessageFolder(string folder, string messageId)
        {
            var path = Path.Combine(folder, messageId);
            // The empty check matters because Path.Combine(folder, "") returns folder itself, and
            // the recursive delete would then remove the whole base folder.
            if (!string.IsNullOrEmpty(messageId) && Directory.Exists(path))
                Directory.Delete(path, true);
        }

        public static string GetFileSizeString(long size)
        {
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double value = size;
            var unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1536
            // becomes 1.5 КБ. Math.Abs makes negative sizes scale the same way.
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // The "0.##" format shows at most two decimals and drops trailing zeros, so 1024 gives
            // "1 КБ".
            return $"{value:0.##} {units[unit]}";
        }
    }
}
