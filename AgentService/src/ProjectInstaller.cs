/*
 * Installer class found through RunInstaller; its component setup registers the service account
 * and automatic start.
 */
using System.ComponentModel;

namespace AgentService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
