namespace AgentService
{
    partial class ProjectInstaller
    {
        /// <summary> 
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller TorteRaProcessInstaller;
        private System.ServiceProcess.ServiceInstaller TorteRaInstaller;

        /// <summary> 
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором компонентов

        /// <summary> 
        /// Обязательный метод для поддержки конструктора - не изменяйте 
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
this.TorteRaProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
this.TorteRaInstaller = new System.ServiceProcess.ServiceInstaller();
this.TorteRaProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
this.TorteRaProcessInstaller.Password = null;
this.TorteRaProcessInstaller.Username = null;
this.TorteRaInstaller.Description = "OBVORIO Agent Service";
this.TorteRaInstaller.DisplayName = "TorteRa";
this.TorteRaInstaller.ServiceName = "TorteRa";
this.TorteRaInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
this.Installers.AddRange(new System.Configuration.Install.Installer[] {
this.TorteRaProcessInstaller, this.TorteRaInstaller});
        }
        #endregion
    }
}
