/*
 * Prepares the service at startup. ReadConfig creates the work folder under common application
 * data and sets up logging there. It then loads and validates the database connection settings and
 * rejects a database older than the service. Next it stores the service version, cancels pending
 * node update requests and pushes the current node list into AgentService. Any failure is logged
 * and makes ReadConfig return false.
 */
using AgentCore;
using System;
using System.IO;
using System.ServiceProcess;

namespace AgentService
{
  public static class ServiceConfig
  {
    public const int WorkPeriod = 1;
    public const string InFdc = "in";
    public const string OutFdc = "out";
    public const string SentFdc = "sent";
    public const string ErrorFdc = "error";
    public const string SendingFdc = "sending";
    public static int TaskCheckPeriodSeconds
    {
      get
      {
        return 30;
      }
    }
    public static bool StopOnDbError = true;
    public static string WorkFolder { get; private set; }
    public static int InactivityDelaySec = 60;
    
    public static string ComposeWorkFolder()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBVORIOAgent");
    }
    public static string DbConfigFileName
    {
      get
      {
        // The path is built from ComposeWorkFolder rather than WorkFolder, so it is valid before
        // ReadConfig assigns WorkFolder.
        return Path.Combine(ComposeWorkFolder(), "db.cfg");
      }
    }
    public static bool ReadConfig()
    {
      try
      {
        WorkFolder = ComposeWorkFolder();
        if (!Directory.Exists(WorkFolder))
          Directory.CreateDirectory(WorkFolder);
        // The logger is set up before any database step, so failures below are logged through a
        // configured logger.
        AnLogger.ConfigureServiceLogger(WorkFolder);
        
        DbConfig dbConfig = DbConfig.ReadConfig(DbConfigFileName);
        if (dbConfig == null || !dbConfig.IsValid())
          throw new Exception("Некорректная конфигурация подключения к БД '" + DbConfigFileName + "'");
        // This has to precede every DbWorker query that follows.
        DbWorker.SetConfig(dbConfig);
        Result result;
        int ver = DbWorker.GetDatabaseVersion(out result);
        if (!result.IsOk)
          throw new Exception(result.ToString());
        // The extension version falls back to 0 when the parameter is absent; its result is never
        // checked, so a failure here does not stop startup.
        DbWorker.Config.dbExtVersion = DbWorker.GetDatabaseParameterInt("db_extension_version", 0, out _);
        // Only an older database is rejected. A newer version passes this check.
        if (ver < DbUtil.DbVersion)
          throw new Exception(string.Format("Версия БД '{0}' не совпадает с версией сервиса '{1}'", ver, DbUtil.DbVersion));
        DbWorker.SaveParameter("sc_version", Commons.Version, out result);
        if (!result.IsOk)
          throw new Exception(result.ToString());
        DbWorker.CancelUpdateNodeRequestst(out result);
        if (!result.IsOk)
          throw new Exception(result.ToString());
        // A failure here throws into the catch below, so ReadConfig returns false.
        UpdateNodes();
        return true;
      }
      catch (Exception e)
      {
        AnLogger.Error(true, "Ошибка чтения конфигурации", e);
      }
      return false;
    }
    public static void UpdateNodes()
    {
      Result result;
      var nodes = DbWorker.GetNodesList(null, out result);
      if (!result.IsOk)
        throw new Exception(result.ToString());
      AgentService.UpdateNodes(nodes);
    }
  }
}
