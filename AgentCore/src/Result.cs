/*
 * Holds an operation's outcome as an ErrorCode, a short message and an optional detail message.
 * RctException carries the same three values through a throw, and Result.Set(Exception) turns them
 * back into a result. Any other exception becomes UnknownException. An AggregateException with
 * exactly one inner exception is unwrapped first.
 */
using System;

namespace AgentCore
{
    /// <summary>
    /// Коды ошибок выполнения операций
    /// </summary>
    public enum ErrorCode
    {
        Ok = 0,
        Error,
        Fail,
        UnknownException,
        Validation,
        NoData,
        ReceiveInactive,
        NoCheckMessageId,
        MessageNotFound,
        GetRestError,
        SendError,
        GetMessageError,
        Unathorized,
        DbError,
        DbCreateError
    }

    /// <summary>
    /// Результат выполнения операции: код ошибки и её описание
    /// </summary>
    public class Result
    {
        /// <summary>
        /// A new Result reports success (Ok = 0) until one of the Set overloads changes it.
        /// </summary>
        public ErrorCode Error { get; set; } = ErrorCode.Ok;
        public string Message { get; set; }
        public string MessageEx { get; set; }

        /// <summary>
        /// Only Error decides success, so a successful result may still carry message text.
        /// </summary>
        public bool IsOk => Error == ErrorCode.Ok;

        /// <summary>
        /// Ошибки работы с БД: при них обработка заданий прекращается
        /// </summary>
        public bool IsDbError => Error == ErrorCode.DbError || Error == ErrorCode.DbCreateError;

        public void Set(ErrorCode code, string message, string messageEx = null)
        {
            Error = code;
            Message = message;
            MessageEx = messageEx;
        }

        public void Set(Exception e)
        {
            switch (e)
            {
                case RctException rctException:
                    Set(rctException.Error, rctException.Message, rctException.MessageEx);
                    break;
                // A single inner exception is unwrapped recursively, so an RctException inside an
                // AggregateException keeps its own code. Aggregates with zero or several inner
                // exceptions fall through to the default case.
                case AggregateException aggregate when aggregate.InnerExceptions.Count == 1:
                    Set(aggregate.InnerExceptions[0]);
                    break;
                default:
                    // GetBaseException gives the innermost exception, so MessageEx holds the root
                    // cause of a wrapped error. For an unwrapped exception it equals Message, and
                    // GetMessages prints it once.
                    Set(ErrorCode.UnknownException, e.Message, e.GetBaseException().Message);
                    break;
            }
        }

        public string GetMessages()
        {
            // Example: with Message "A" and MessageEx "A" the result is "A"; with MessageEx "B" it
            // is "A\nB"; with MessageEx null or empty it is just "A".
            return string.IsNullOrEmpty(MessageEx) || MessageEx == Message ? Message : Message + "\n" + MessageEx;
        }

        public override string ToString()
        {
            return IsOk ? "Успешно" : $"{Error}: {GetMessages()}";
        }
    }

    /// <summary>
    /// Исключение с кодом ошибки
    /// </summary>
    public class RctException : Exception
    {
        public ErrorCode Error { get; }
        public string MessageEx { get; }

        public RctException(ErrorCode code, string message, string messageEx = null) : base(message)
        {
            Error = code;
            MessageEx = messageEx;
        }

        public string GetMessages()
        {
            // Unlike Result.GetMessages, this prints a MessageEx that equals Message twice.
            return string.IsNullOrEmpty(MessageEx) ? Message : Message + "\n" + MessageEx;
        }

        public override string ToString()
        {
            return $"{Error}: {GetMessages()}";
        }
    }
}
