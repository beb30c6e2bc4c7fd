/*
 * Data shapes for portal reference responses: the profile's storage quota, the list of tasks, and
 * dictionaries that arrive one page at a time with pagination counters.
 */
using System;
using System.Collections.Generic;

namespace AgentCore
{
    /// <summary>
    /// Квота профиля на портале
    /// </summary>
    public class Quota
    {
        public long TotalQuota { get; set; }
        public long UsedQuota { get; set; }
        public long MessageSize { get; set; }
        /// <summary>
        /// Время получения квоты
        /// </summary>
        public DateTime Ts { get; set; }

        /// <summary>
        /// Свободно, %
        /// </summary>
        public long FreeSpace => TotalQuota > 0 ? (TotalQuota - UsedQuota) * 100 / TotalQuota : 0;

        public override string ToString()
        {
            // The free amount is total minus used, shown alongside the total size and the
            // percentage.
            return $"свободно {FileUtils.GetFileSizeString(TotalQuota - UsedQuota)} из {FileUtils.GetFileSizeString(TotalQuota)} ({FreeSpace}%)";
        }
    }

    /// <summary>
    /// Задача (тип сообщения) портала
    /// </summary>
    public class Task
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Справочник портала
    /// </summary>
    public class DictionaryInfo
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Each row is a map from column name to value.
        /// </summary>
        public List<Dictionary<string, string>> Items { get; set; }
    }

    /// <summary>
    /// Страница справочника
    /// </summary>
    public class DictionaryP5
    {
        /// <summary>
        /// Holds one page of rows; PaginationInfo gives the total pages and the current page, so
        /// the caller can tell whether more pages follow.
        /// </summary>
        public List<Dictionary<string, string>> Items { get; set; }
        public PaginationInfo PaginationInfo { get; set; }
    }

    public class PaginationInfo
    {
        public int TotalItems { get; set; }
        public int TotalPages { get; set; }
        public int CurrentPage { get; set; }
    }
}
