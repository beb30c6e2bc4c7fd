/*
 * Runs the WPF configuration tool. At startup it reads command-line flags, picks and creates the
 * working folder, configures logging and installs handlers that log unhandled exceptions.
 * ReadDbConfig runs on a worker thread and reads db.cfg from that folder. When the file is missing
 * or invalid, or the connection fails, it repeatedly shows a dialog on the UI dispatcher until the
 * user gives a working config or cancels, then checks the schema version and offers an upgrade. A
 * one-second timer forwards ticks to the static AppWindow, and on exit the timer stops and
 * DbWorker's current config is saved back.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AgentCore;
using Task = System.Threading.Tasks.Task;

namespace AgentConfig {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        /// <summary>
        /// Set in OnStartupSetup; DbConfigFileName recomputes the folder rather than reading this
        /// field.
        /// </summary>
        private string workFolder;  // Рабочая папка с настройками
        /// <summary>
        /// Must be set before ComposeWorkFolder runs, because it chooses which folder is used.
        /// </summary>
        public static bool DevelopMode { get; private set; } = false;  // True - запущены для отладки на локальном компьютере

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            // Runs before the exception handlers below are installed, so failures here only reach
            // its own catch and message box.
            OnStartupSetup(e);

            SetupExceptionHandling();

            AnLogger.Info("Starting ValneVio");
        }

        /// <summary>
        /// Static so OnExit can stop it; stays null until StartTimer is called.
        /// </summary>
        private static System.Timers.Timer _timer = null;  // Таймер для отрисовки состояния системы
        public static AppWindow AppWindow;  // Окно конфигурации Агента

        // Запускам обработку состояния системы один раз в секунду
        public static void StartTimer() {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why OnTimer
            // hops to the dispatcher.
            _timer = new System.Timers.Timer();
            _timer.Interval = 1000;  // Интервал в 1000 миллисекунд - 1 сек
            _timer.Elapsed += OnTimer;  // Обработчик событий
            _timer.Start();
        }

        // Событие вызывается по таймеру - отображаем состояния системы 
        private static void OnTimer(object sender, System.Timers.ElapsedEventArgs e) {
            if (AppWindow != null) {
                // Queues AppWindow.OnTimer on the UI thread without blocking the pool thread.
                Current.Dispatcher.InvokeAsync(AppWindow.OnTimer);
            }
        }

        private void OnStartupSetup(StartupEventArgs e) {
            try {
                // Must match the whole argument, ignoring case, while the -c check below matches
                // any argument containing that text.
                DevelopMode = e.Args.Any(arg => Utils.EqualsIgnoreCase("-d", arg));  // Флаг запуска в режиме разработки (отладки)
                workFolder = ComposeWorkFolder();  // Определяем рабочую папку Агента

                AnLogger.ConfigureNLog("ValneVio", workFolder);  // Читаем настройки для NLog

                // Передан флаг -c - создаем конфигурационный файл из шаблона, компонента Portal5
                if (e.Args.Any(arg => arg.ContainsIgnoreCase("-c"))) {
                    // Writes db.cfg from the template and requests shutdown, so this run only
                    // installs the config.
                    AnLogger.Info(ConfigUtils.InstallDbConfigFromTemplate(DbConfigFileName, true));
                    Current.Shutdown();
                }
            } catch (Exception ex) {
                // Shown in a message box because the failure may come before logging is
                // configured.
                MessageBox.Show(ex.Message + ": " + ex.StackTrace, "Ошибка запуска ValneVio", MessageBoxButton.OK, MessageBoxImage.Error);
                Current.Shutdown();
            }
        }

        // Отображает окна запрос настроек доступа к БД
        private static DbConfig ShowSetupDbConfigDialog(DbConfig dbConfig, string error) {
            BaseDialog dbConfigDialog = new BaseDialog("ValneVio: Настройте подключение к БД или создайте новую базу", new DbConfigPanel(), false);
            // Invoke blocks the caller until the modal dialog closes, and Perform's bool says
            // whether the user confirmed.
            var res = Current.Dispatcher.Invoke(() => dbConfigDialog.Perform(dbConfig, null, error));
            // Cancelling gives null, which callers treat as the user refusing to configure.
            return !res ? null : (DbConfig)dbConfigDialog.GetData();
        }

        // Запрос на настройку доступа к БД, пероз вызывает сохранение конфигурации и создание структуры БД
        public static DbConfig SetupDbConfig(DbConfig dbConfig, string warning = null) {
            // Goes through the dispatcher so it can be called from ReadDbConfig's worker thread.
            var newDbConfig = Current.Dispatcher.Invoke(() => ShowSetupDbConfigDialog(dbConfig, warning));
            if (newDbConfig == null) return null;

            // Saving comes before the optional database creation, so the file is already written
            // if creation then throws.
            if (newDbConfig.IsNeedSave) newDbConfig.SaveConfig(DbConfigFileName);

            // Failure throws RctException out of this method; in ReadDbConfig it lands in the
            // catch and becomes the error message.
            if (newDbConfig.IsCreateDb) CreateDatabase(newDbConfig);

            return newDbConfig;
        }

        // Создает структуру БД по заданной конфигурации
        private static void CreateDatabase(DbConfig newDbConfig) {
            Current.Dispatcher.InvokeAsync(() => { AppWindow.ShowEvents(Visibility.Visible); });
            // CreateDb runs synchronously on the calling thread and reports each progress line
            // through CreateDbProcessInfo.
            DbUtil.CreateDb(newDbConfig, out var res, CreateDbProcessInfo);

            // On failure the steps below are skipped, so the events panel stays visible.
            if (!res.IsOk) throw new RctException(ErrorCode.DbCreateError, res.GetMessages());

            Current.Dispatcher.InvokeAsync(() => {
                AppWindow.ShowMessage($"Структура БД '{newDbConfig.DbName}' создана успешно.\nНастройте новую конфигурацию для подключения к Portal5", "Создание структуры БД");
            });

            // Collapsing the panel and switching to a new config are queued after the success
            // message, so they run in that order.
            Current.Dispatcher.InvokeAsync(() => { AppWindow.ShowEvents(Visibility.Collapsed); });
            Current.Dispatcher.InvokeAsync(() => { AppWindow.OnCreateNewConfig(); });
        }
        private static void CreateDbProcessInfo(string info) {
            // Called from the worker thread, so each line is queued to the UI thread.
            Current.Dispatcher.InvokeAsync(() => { AppWindow.AddToTextEventsLog(info); });
        }

        // Считывает конфигурацию доступа к БД и проверяет подключение к БД
        public static async void ReadDbConfig(ProcessFinished processFinished) {
            // The inner method sets this to null first and only fills it on failure, so the
            // callback gets null on success.
            string errorMessage = "All OK";
            // The blocking dialogs run inside this task; the callback runs after the await, on the
            // caller's context.
            var ok = await Task.Run(() => ReadDbConfig(out errorMessage));
            processFinished(ok, errorMessage);
        }
        private static bool ReadDbConfig(out string errorMessage) {
            errorMessage = null;
            try {
                string fileName = DbConfigFileName;  // Файл конфигурации подключения к БД
                DbConfig dbConfig = null;  // Конфигурация доступа к БД
                string error = null;  // В случае ошибки чтения конфигурации или подключения к БД - описание ошибки

                // Читаем настройки и отображаем окно для настройки, если конфиг НЕ найден или неполный или подключение к БД НЕ ок
                var startConfig = true;
                if (!System.IO.File.Exists(fileName)) {
                    error = "Не найден файл с настройками подключения к БД";
                    startConfig = false;
                } else {
                    dbConfig = DbConfig.ReadConfig(fileName);
                    // A readable file with an empty password is reported as a decryption problem,
                    // and this is checked before IsValid.
                    if (dbConfig != null && String.IsNullOrWhiteSpace(dbConfig.Password)) {
                        startConfig = false;
                        error = "Ошибка расшифровки пароля, введите пароль повторно и сохраните настройки";
                    } else if (dbConfig == null || !dbConfig.IsValid()) {
                        startConfig = false;
                        error = "Некорректные настройки подключения к БД";
                    }
                }

                if (!startConfig) {
                    // Passes an empty DbConfig when nothing could be read, so the dialog starts
                    // blank.
                    dbConfig = SetupDbConfig(dbConfig ?? new DbConfig(), error);
                    if (dbConfig == null) {
                        errorMessage = "Отказ от настройки параметров подключения к БД";
                        return false;
                    }

                }

                // DbWorker holds the active config globally; OnExit saves it later.
                DbWorker.SetConfig(dbConfig);

                // Проверяем подключение к БД
                Result res = default;
                var ok = DbWorker.CheckDatabaseConnection(ref res);
                // Loops until the connection succeeds or the user cancels, each time showing the
                // last config with the connection error.
                while (!ok) {
                    var oldConfig = dbConfig;
                    dbConfig = SetupDbConfig(oldConfig, $"Ошибка подключения: {res.GetMessages()}");
                    if (dbConfig == null) {
                        errorMessage = "Отказ от настройки параметров подключения к БД";
                        return false;
                    }

                    DbWorker.SetConfig(dbConfig);
                    ok = DbWorker.CheckDatabaseConnection(ref res);
                }

                // The out parameter replaces the connection result held in res.
                var dbVersion = DbWorker.GetDatabaseVersion(out res);
                if (!res.IsOk) {
                    errorMessage = $"Ошибка получения версии БД: {res.GetMessages()}";
                    return false;
                }

                // For example, a database at version 3 with DbUtil.DbVersion 5 triggers the
                // prompt, and the upgrade starts from version 3.
                if (dbVersion < DbUtil.DbVersion) {
                    
                    var resUpdate = Current.Dispatcher.Invoke(() => AppWindow.ShowQuestion($"Версия БД '{dbVersion}' меньше требуемой '{DbUtil.DbVersion}'. Для продолжения работы необходимо обновить БД.", @"Версия БД меньше требуемой"));
                    if (!resUpdate) {
                        errorMessage = $"Для продолжения работы необходимо обновить БД.";
                        return false;
                    }

                    // Uses the same progress callback as database creation.
                    DbUtil.UpgradeDb(dbConfig, dbVersion, ref res, CreateDbProcessInfo);
                    if (!res.IsOk) {
                        errorMessage = $"Ошибка обновления БД: {res.GetMessages()}";
                        return false;
                    }

                }

                return true;
            } catch (Exception ex) {
                // Also catches exceptions from SetupDbConfig, such as a failed database creation.
                errorMessage = $"{ex.Message}: {ex.StackTrace}";
                AnLogger.Error("Ошибка чтения конфигурации", ex);
            }

            return false;
        }

        // Возвращает рабочую папку Агента
        private static string ComposeWorkFolder() {
            // Development mode uses a path two levels above the current directory; otherwise a
            // folder under the common application data folder.
            var res = DevelopMode ? @"..\.." : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"OBVORIOAgent");
            if (!System.IO.Directory.Exists(res)) System.IO.Directory.CreateDirectory(res);
            return res;
        }

        // Возвращает полное имя файла с параметрами подключения к БД
        private static string DbConfigFileName => System.IO.Path.Combine(ComposeWorkFolder(), "db.cfg");

        // Настройка отчета ошибок
        private void SetupExceptionHandling() {
            // Only logs the exception; it does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");
            // Marking it handled keeps the application running after an exception on the UI
            // thread.
            DispatcherUnhandledException += (s, e) => { LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException"); e.Handled = true; };
            // SetObserved keeps the unobserved task exception from escalating.
            TaskScheduler.UnobservedTaskException += (s, e) => { LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException"); e.SetObserved(); };
        }
        // Добавляет необработанные ошибки в лог
        private static void LogUnhandledException(Exception exception, string source) {
            // Fallback text in case reading the assembly name fails.
            string message = $"Unhandled exception ({source})";
            try {
                System.Reflection.AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = string.Format("Unhandled exception in {0} v{1}", assemblyName.Name, assemblyName.Version);
            } catch (Exception ex) {
                AnLogger.Error(false, "Exception in LogUnhandledException", ex);
            } finally {
                // The finally block makes sure the original exception is logged whether or not the
                // name lookup succeeded.
                AnLogger.Error(false, message, exception);
            }
        }

        // Сохраняем настройки при закрытии приложения
        protected override void OnExit(ExitEventArgs e) {
            // Null when StartTimer never ran.
            if (_timer != null) {
                _timer.Stop();
                _timer.Dispose();
            }
            AnLogger.Debug($"Сохранение настроек {DbWorker.Config?.ShortStr} в файл {DbConfigFileName}");
            // Saves nothing when no config was ever set, for example when startup was cancelled.
            DbWorker.Config?.SaveConfig(DbConfigFileName);
            base.OnExit(e);
        }
    }
}
