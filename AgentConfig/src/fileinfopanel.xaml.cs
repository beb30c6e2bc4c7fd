/*
 * Shows the name, size, type icon and a details tooltip for a Files record. FileImage is exposed
 * as a notifying property for binding. DataContext is set to the control itself before
 * InitializeComponent so that the XAML bindings resolve against it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AgentCore;

namespace AgentConfig
{
    /// <summary>
    /// Логика взаимодействия для FileInfoPanel.xaml
    /// </summary>
    public partial class FileInfoPanel : UserControl, IUserDataControl, INotifyPropertyChanged
    {
        private Files file;
        private BitmapSource fileImage;

        public FileInfoPanel()
        {
            DataContext = this;
            InitializeComponent();
        }

        public void SetData(object data)
        {
            if (data is Files f)
            {
                file = f;
                FileName.Text = file.Name;
                FileSize.Text = FileUtils.GetFileSizeString(file.Size);
                FileImage = IconManager.FindBitmapSourceForFilename(file.Name, false);
                FilePanel.ToolTip = CreateFileTooltip(file);
            }
            else
            {
                // Only the texts are cleared here; file, icon and tooltip keep their previous
                // values, so GetData still returns the earlier file.
                FileName.Text = "";
                FileSize.Text = "";
            }
        }

        /// <summary>
        /// Builds one line per flag, then the storage location. Example: an encrypted file with
        /// NameFull set gives "Зашифрованный файл\nСохранен в:\n" followed by the path.
        /// </summary>
        private static string CreateFileTooltip(Files file)
        {
            var sb = new StringBuilder();
            if (file.Encrypted) sb.Append("Зашифрованный файл\n");
            if (!string.IsNullOrEmpty(file.SignedFile)) sb.Append("Файл подписи\n");
            if (!string.IsNullOrEmpty(file.NameFull)){
                sb.Append("Сохранен в:\n");
                sb.Append(file.NameFull);
            }
            else
                sb.Append("Локальная копия отсутствует");
            

            return sb.ToString();
        }

        public object GetData()
        {
            return file;
        }

        /// <inheritdoc />
        public bool Validate(out string message)
        {
            message = "";
            return true;
        }

        public BitmapSource FileImage {
            get => fileImage;
            set { fileImage = value; NotifyPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the caller's name, so the FileImage setter raises the
            // event for "FileImage".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
