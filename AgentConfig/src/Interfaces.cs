namespace AgentConfig
{
    /// <summary>
    /// Панель данных в BaseDialog
    /// </summary>
    public interface IUserDataControl
    {
        void SetData(object data);
        object GetData();
        bool Validate(out string message);
    }

    /// <summary>
    /// Панель вкладки главного окна
    /// </summary>
    public interface IBaseDataPanel
    {
        void Refresh();
        bool CanLeave();
        void OnTimer();
    }

    /// <summary>
    /// Завершение фоновой операции: успех и сообщение
    /// </summary>
    public delegate void ProcessFinished(bool ok, string message);

    /// <summary>
    /// Значок уведомления: имена совпадают со свойствами System.Drawing.SystemIcons
    /// </summary>
    public enum NotifyIcon
    {
        Application,
        Asterisk,
        Error,
        Exclamation,
        Hand,
        Information,
        Question,
        Shield,
        Warning,
        WinLogo
    }
}
