/*
 * Describes one scheduled job for a background worker type, optionally bound to a node, with its
 * expected start time, optional repeat period, argument and request id. Constructors and setters
 * fix when the job is due, and Time2Work tells whether it is due now. After a run, Processed
 * stores the result and bumps an execution counter. That counter and the period then decide
 * CanBeRepeated, while ShiftExpectedTime moves a periodic job to its next slot.
 */
using System;

namespace AgentService
{
  public class RctTask: AgentCore.XmlSerializible<RctTask>//request
  {
    /// <summary>
    /// Any period of zero or less, including this marker, makes IsPeriodic false.
    /// </summary>
    const int NoPeriod = -1;
    public const int NoRequest = -1;
    public readonly BwType WorkerType;
    public DateTime TimeExpected { get; private set; }
    private int periodMs;
    private int exCount;
    public readonly object Argument;
    public bool IsActive = true;
    public AgentCore.Result Result;
    public DateTime TimeProcessed;
    public int RequestId;
    public string MsgGuid;
    public bool IsPermanent; //Задача постоянно присутствующая и не удаляемая

    public readonly string NodeId;

    public RctTask()
      :base()
    {
    }

    public RctTask(BwType workerType, string nodeId, DateTime timeExpected, int periodSeconds, object argument, int requestId = NoRequest)
    {
      WorkerType = workerType;
      NodeId = nodeId;
      TimeExpected = timeExpected;
      // The period is kept in milliseconds. For example, 30 seconds gives 30000, and NoPeriod
      // passed through here gives -1000, which still counts as non-periodic.
      periodMs = periodSeconds * 1000;
      Argument = argument;
      RequestId = requestId;
    }
    
    public RctTask(BwType workerType, string nodeId, object argument, int requestId = NoRequest)
      :this(workerType, nodeId, DateTime.Now, NoPeriod, argument, requestId)
    {
    }
    public RctTask(BwType workerType, string nodeId, DateTime timeExpected, object argument, int requestId = NoRequest)
      : this(workerType, nodeId, timeExpected, NoPeriod, argument, requestId)
    {
    }
    
    /// <summary>
    /// This overload and the two above it create one-shot tasks with no period.
    /// </summary>
    public RctTask(BwType workerType, string nodeId, int delaySeconds, object argument, int requestId = NoRequest)
      : this(workerType, nodeId, DateTime.Now.AddSeconds(delaySeconds), NoPeriod, argument, requestId)
    {
    }
        
    public bool IsSame(RctTask task)
    {
      // Node, expected time and request id are ignored. Argument equality uses the argument's own
      // Equals.
      return WorkerType == task.WorkerType && Argument.Equals(task.Argument) && periodMs == task.periodMs;
    }

    //Успешность выполнения задания
    public bool IsSuccess
    {
      get
      {
        // A task that has no recorded result yet counts as successful.
        return Result == null || Result.IsOk;
      }
    }
    ///<summary>
    ///Наличие периода исполнения задачи
    /// </summary>
    public bool IsPeriodic
    {
      get
      {
        return periodMs > 0;
      }
    }
    public void SetPeriodSeconds(int periodSeconds)
    {
      periodMs = periodSeconds * 1000;
    }
    public void SetPeriodMinutes(int periodMinutes)
    {
      periodMs = periodMinutes * 60 * 1000;
    }
    
    public bool Time2Work
    {
      get
      {
        return TimeExpected <= DateTime.Now;
      }
    }
    
    //Смещение ожидаемого времени выполнения задачи при обработке нод
    public void ShiftExpectedTime()
    {
      // With a 30-second period and a due time five minutes in the past, adding 30 s is still in
      // the past. The next line then resets the due time to now plus 30 s, so missed runs are not
      // replayed one by one.
      TimeExpected = TimeExpected.AddMilliseconds(periodMs);
      if (TimeExpected.CompareTo(DateTime.Now) < 0)
        TimeExpected = DateTime.Now.AddMilliseconds(periodMs);
    }
    public void SetExpectedTime(DateTime dateTime)
    {
      TimeExpected = dateTime;
    }
    public void SetExpectedTime(int delaySeconds)
    {
      TimeExpected = DateTime.Now.AddSeconds(delaySeconds);
    }

    public override string ToString() 
    {
      return Description;
    }
    public void SetNoPeriod()
    {
      periodMs = NoPeriod;
    }
    public string StateString
    {
      get
      {
        if (!IsSuccess)
          return "Ошибка: '" + Result.Message + "'";
        else
          return "Успешно";
      }
    }
    public string PeriodString
    {
      get
      {
        if (!IsPeriodic)
          return "нет";
        // Integer division drops any sub-second part of the period.
        return (periodMs/1000).ToString() + " с.";
      }
    }
    public bool HasRequest
    {
      get
      {
        return ! (RequestId == NoRequest);
      }
    }
    public int? Resquest4Event
    {
      get
      {
        return HasRequest ? RequestId : (int?)null;
      }
    }

    public string Description
    {
      get
      {
        // A null node id is shown with a placeholder label in place of a node.
        return string.Format("Т={0}, К={1}, ", WorkerType, NodeId ?? "ВСЕ") +
          string.Format("П={0}, В={1}, ", PeriodString, TimeExpected) +
          string.Format("Сост.={0}, Счк.={1}, ", StateString, exCount) + 
          string.Format("Пар.={0}", Argument);
      }
    }
    
    //Обработка выполнения задания
    public void Processed(AgentCore.Result result)
    {
      Result = result;
      TimeProcessed = DateTime.Now;
      // The counter wraps: the 101st call sets it back to 1, keeping it within 1..100.
      exCount ++;
      if (exCount > 100)
        exCount = 1;
    }

    //Задание можно повторить
    public bool CanBeRepeated
    {
      get
      {
        // A non-periodic task allows a second run. Counts 0 and 1 give true, and 2 gives false.
        return IsPeriodic || exCount < 2;
      }
    }
    public bool LastExecution
    {
      get
      {
        // Both this and Repeated become true after the first Processed call.
        return exCount >= 1;
      }
    }
    public bool Repeated
    {
      get
      {
        return exCount > 0;
      }
    }
    public bool HasNode
    {
      get
      {
        return ! string.IsNullOrEmpty(NodeId);
      }
    }
  }
  public enum MainThreadTask {Start, Stop, CheckDb, CheckLicense}
  /// <summary>
  /// Numbering starts at 1, so a task made with the parameterless constructor has WorkerType 0,
  /// which is not a named member.
  /// </summary>
  public enum BwType {Main = 1, TaskMonitor, Receiver, Loader, Sender, FileProcessor}

}
