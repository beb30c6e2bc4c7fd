/*
 * A console test harness for the agent service, run outside the service host. TestService reads
 * the configuration, starts a MainThread with one start task and one timed stop task, then blocks
 * until the thread reports it has finished. The AddTest helpers each write one request of a given
 * type for a fixed test node through DbWorker.SaveRequest. Other helpers fetch data for that node
 * from its portal or log what utility checks return. Any method that touches DbWorker or
 * AgentService.GetNode calls ServiceConfig.ReadConfig first, because that call sets the database
 * configuration and loads the node list.
 */
using AgentCore;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace AgentService
{
  public static class Test
  {
    /// <summary>
    /// Every request and node lookup here uses this id; the helpers that look up a node log a
    /// message and exit when no node with this id is loaded.
    /// </summary>
    private const string TestNodeName = "testNode";
  
    /// <summary>
    /// When ReadConfig fails, this returns before any thread starts, and ReadConfig has already
    /// logged the cause as an error.
    /// </summary>
    public static void TestService() 
    {
      if (!ServiceConfig.ReadConfig())
      {
        AnLogger.Info(true, "ReadConfig error - exit");
        return;
      }
      AnLogger.Info(false, "------------------------- Testing in console mode --------------------------");
      AddTestTasks();
      // A null node means the main thread is not bound to one node; Description shows such tasks
      // as "ВСЕ".
      MainThread mainT = new MainThread(null, "MainThread", ServiceConfig.WorkPeriod);
      mainT.AddTask(new RctTask(BwType.Main, null, MainThreadTask.Start), false); //Запуск основных функций
      // Stops the main thread 360 seconds after start, so the console test ends on its own.
      mainT.AddTask(new RctTask(BwType.Main, null, 360, MainThreadTask.Stop), false); //Остановка через заданное время
      mainT.RunWorkerAsync();
      // After the finish signal, wait up to 180 seconds while a cancellation is still pending
      // before returning.
      MainThread.IsFinished.WaitOne();
      for(int n = 0; mainT.HasCancellationPending() && n < 60*3; n ++)
        System.Threading.Thread.Sleep(1000);
    }
    
    private static void AddTestTasks()
    {
    }
    /// <summary>
    /// Only a request row in the New state is saved here; the configuration update itself does not
    /// run inside this method.
    /// </summary>
    private static void AddTestConfigUpdateTask()
    {
      Result result;
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.UpdateConfiguration, NodeId = TestNodeName}, out result);
    }
    private static void AddTestDictionaryUpdateTask()
    {
      Result result;
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.UpdateReferenceBooks, NodeId = TestNodeName}, out result);
    }
    /// <summary>
    /// The filter is saved before the UpdateFilters request, so it is already stored by the time
    /// the request row is written.
    /// </summary>
    private static void AddTestCheckupFilter()
    {
      Result result;
      DbWorker.SaveCheckupFilter(new CheckupFilter(){Zadacha = "Zadacha_3-1", Name = "Zadacha_3-1"}, out result);
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.UpdateFilters, NodeId = TestNodeName}, out result);
    }
    /// <summary>
    /// The caller's guid travels in the request's Param, so a single helper can queue a check for
    /// any message id.
    /// </summary>
    private static void AddTestCheckTask(string guid)
    {      
      Result result;
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.Check, NodeId = TestNodeName, Param = guid}, out result);
    }
    private static void AddTestRuleTask()
    {
      string guid = "45e6d438-c537-4e8c-862f-b00401368b3f";
 
      Result result;
      // The GUID is concatenated into the SQL text; it must stay a fixed literal.
      DbWorker.ExecuteScript("DELETE FROM tr_msg_in WHERE guid = '" + guid + "'", false, out result);
      // When the delete fails, the error is logged and no ApplyRules request is saved.
      if (!result.IsOk)
      {
        AnLogger.Error(false, result.GetMessages());
        return;
      }
      // The previously received message is deleted first, so applying the rules acts on a fresh
      // copy and not on an existing row.
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.ApplyRules, NodeId = TestNodeName, Param = guid}, out result);
      if (!result.IsOk)
        AnLogger.Error(false, result.GetMessages());
    }
    /// <summary>
    /// The whole Message2Send object is stored as the request's Param, and Time2Send is set to the
    /// current local time.
    /// </summary>
    private static void AddTestSendTask()
    {
      Request request = new Request();
      request.State = RequestState.New;
      request.Type = RequestType.Send;
      request.NodeId = TestNodeName;
      
      Message2Send message = new Message2Send();
      message.Title = "Отправка на основе Ежедневное информирование Банка России о составе и объеме клиентской базы (ФПС \"Отчетность\")";
      message.Text = "";
      message.TaskName = "Zadacha_137";
      
      // Both paths are absolute and are attached together to the one message.
      message.FilePaths = new string[]{"D:\\work\\RCTran\\test\\test010.zip.enc", "D:\\work\\RCTran\\test\\test010.zip.sig"};
      message.Time2Send = DateTime.Now;
      
      request.Param = message;
      Result result;
      DbWorker.SaveRequest(request, out result);
    }
    
    /// <summary>
    /// Unlike AddTestSendTask, this sets a fresh LocalGuid, so each call queues a message with a
    /// different local id, and it leaves Text unset.
    /// </summary>
    private static void AddTestSendTask2()
    {
      Request request = new Request();
      request.State = RequestState.New;
      request.Type = RequestType.Send;
      request.NodeId = TestNodeName;
      
      Message2Send message = new Message2Send();
      message.Title = "Отчёт 0409110 (F110) (Test1)";
      message.TaskName = "Zadacha_155";
      
      message.FilePaths = new string[]{"C:\\ProgramData\\RCTran\\testNode\\sent\\e388bea3-73d9-4a79-aa60-af0f007806f9\\TA_0409110_KO-3292_2022-09-13T10-16-59.zip.enc"};
      message.Time2Send = DateTime.Now;
      message.LocalGuid = System.Guid.NewGuid().ToString();
      request.Param = message;
      Result result;
      DbWorker.SaveRequest(request, out result);
    }
    
    /// <summary>
    /// A Receive request whose Param is a fixed message id string, handed to the service like the
    /// other queued requests.
    /// </summary>
    private static void AddTestLoadTask()
    {
      Result result;
      DbWorker.SaveRequest(new Request(){State = RequestState.New, Type = RequestType.Receive, NodeId = TestNodeName, Param = "b971f82c-569b-445e-b5f9-b1ce00bc6992"}, out result);
    }

    /// <summary>
    /// Needs no configuration: it logs the name of every MessageStatus value, then the string
    /// MessageStatusUtil produces for the input "new".
    /// </summary>
    public static void TestStatus()
    {
      foreach (var e in Enum.GetValues(typeof(MessageStatus)))
        AnLogger.Debug(e.ToString());
      AnLogger.Debug("TEST NEW");
      AnLogger.Debug(new MessageStatusUtil("new").getStatusString());
            
    }
    /// <summary>
    /// ReadConfig has to succeed first, because it loads the node list that GetNode searches.
    /// </summary>
    public static void TestGetMessagesList()
    {
      if (!ServiceConfig.ReadConfig())
      {
        AnLogger.Info("Service config error - exit");
        return;
      }
      
      Node node = AgentService.GetNode(TestNodeName);
      if (node == null)
      {
        AnLogger.Info("No node found - exit");
        return;
      }
      
      Result result;
      GetMessages(node, out result);
      // Only the Result is logged, formatted through its ToString.
      AnLogger.Info(string.Format("Get messages result:{0}", result));
    }
    
    /// <summary>
    /// The messages returned by the portal are not kept; the caller sees only the Result.
    /// </summary>
    private static void GetMessages(Node node, out Result result)
    {
      MessageFilter messageFilter = new MessageFilter()
      {
        MinDateTime = DateTime.ParseExact("01.01.2022 01:01:15", "dd.MM.yyyy hh:mm:ss", CultureInfo.InvariantCulture), 
        MaxDateTime = DateTime.ParseExact("01.02.2022 01:01:21", "dd.MM.yyyy hh:mm:ss", CultureInfo.InvariantCulture),
        Type = MessageType.Input,
      };
      node.Portal.GetMessages(messageFilter, out result);
    }
    
    /// <summary>
    /// The two leading line breaks put a blank gap before this entry in the log.
    /// </summary>
    public static void TestNotService()
    {
      AnLogger.Debug("\r\n\r\ntest not service");
    }

    /// <summary>
    /// Writes one line per task in the form code;name;description, so for a task with code A, name
    /// B and description C the line is A;B;C.
    /// </summary>
    private static void GetTasksReferenceFile(string fileName)
    {
      if (!ServiceConfig.ReadConfig())
      {
        AnLogger.Info("Service config error - exit");
        return;
      }
      
      Node node = AgentService.GetNode(TestNodeName);
      if (node == null)
      {
        AnLogger.Info("No node found - exit");
        return;
      }
      
      Task[] tasks;
      Result result;
      tasks = node.Portal.GetTasks(out result);
      AnLogger.Info(string.Format("Get tesks reference result:{0}", result));
      // An empty list leaves any existing reference file untouched.
      if (tasks.Length == 0)
        return;
      
      try
      {
        // The old file is deleted first because OpenWrite does not truncate, and a shorter new
        // text would leave old bytes at the end.
        if (File.Exists(fileName))
          File.Delete(fileName);
        // Any failure while deleting or writing is caught below and only logged, so a partly
        // written file can remain.
        using (FileStream filestream = File.OpenWrite(fileName))
        {
          // The true argument writes a UTF-8 byte order mark at the start of the file.
          UTF8Encoding utf8 = new UTF8Encoding(true);
          foreach (Task task in tasks)
          {
            //code;name;description
            byte[] bytesToWrite = utf8.GetBytes
            (
              task.Code + ";" + task.Name + ";" + task.Description + Environment.NewLine
            );
            filestream.Write(bytesToWrite, 0, bytesToWrite.Length);
          }
          filestream.Close();
        }
      }
      catch (Exception e)
      {
        AnLogger.Error(false, "Ошибка сохранения справочника задач", e);
      }
    }

    /// <summary>
    /// Serializes a DatePeriod and an empty MessageFilter, then feeds each text to both Deserialize
    /// methods.
    /// </summary>
    private static void TestSerialization()
    {
      DatePeriod period = new DatePeriod();
      period.MinDateTime = DateTime.Today;
      period.MaxDateTime = DateTime.Now;
      
      MessageFilter filter = new MessageFilter();
        
      String serPeriod = period.Serialize();
      String serFilter = filter.Serialize();

      MessageFilter.Deserialize(serPeriod);
      DatePeriod.Deserialize(serPeriod);
      
      // Text serialized from one type is read back as the other, to see whether the wrong type
      // returns null.
      if (MessageFilter.Deserialize(serPeriod) == null)
      {
        DatePeriod desFilter = DatePeriod.Deserialize(serPeriod);
      }
      if (MessageFilter.Deserialize(serFilter) == null)
      {
        DatePeriod desFilter = DatePeriod.Deserialize(serFilter);
      }
    }
    
    /// <summary>
    /// Only writes to the debug log; nothing is returned or checked.
    /// </summary>
    private static void TestPatterns() 
    {
      AnLogger.Debug(Path.GetInvalidFileNameChars().ToString());
      
      string d = "sada\\vv/fd";
      // Every invalid file-name character is replaced by '_', so "sada\vv/fd" becomes
      // "sada_vv_fd".
      AnLogger.Debug(string.Join("_", d.Split(Path.GetInvalidFileNameChars())));
    }

    private static void TestAddress(string buf)
    {
      DbConfig.IsAddressValid(buf);
    }

    /// <summary>
    /// Logs each name beside whether Utils.IsNodeIdChars accepts it; the variants cover a plain
    /// name, one with a space and one with an underscore.
    /// </summary>
    private static void TestNodeNames()
    {
      string buf = TestNodeName;
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsNodeIdChars(buf)));
      buf = "test Node";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsNodeIdChars(buf)));
      buf = "testАNode";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsNodeIdChars(buf)));
      buf = "test_Node";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsNodeIdChars(buf)));
    }
    /// <summary>
    /// The cases cover a list, a single id, a leading comma, multi-digit ids, a trailing comma, an
    /// embedded space and a letter, each logged with the value IsCorrectIdsString returns.
    /// </summary>
    private static void TestIdsString()
    {
      string buf = "1,2,3,5";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "1";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = ",2,3,5";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "12,356,53";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "2,3,5,";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "2,3,5,";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "2,3 ,5";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
      buf = "2,a3,5,";
      AnLogger.Debug(string.Format("{0} - {1}", buf, Utils.IsCorrectIdsString(buf)));
    }
  }
}
