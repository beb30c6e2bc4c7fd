/*
 * Shows a modal notification window whose caption, message and icon are bound to change-notifying
 * properties on the window itself. ShowNotification builds the window and turns the requested
 * system icon into a bitmap. It then blocks in ShowDialog until the close button sets
 * DialogResult. Once loaded, the window removes the system menu from its native style.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace AgentConfig
{
    /// <summary>
    /// Interaction logic for NotificationDialog.xaml
    /// </summary>
    public partial class NotificationDialog : Window, INotifyPropertyChanged
    {
        private string _caption;
        private string _message;
        private BitmapSource _image;
        /// <summary>
        /// The style index and the system-menu style bit are used together in the Loaded handler to
        /// change the native window style.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x00080000;

        public static void ShowNotification(string title, string caption, string message, NotifyIcon icon)
        {
            // Setting Owner ties the dialog to the main application window, so it stays above that
            // window while modal.
            NotificationDialog notificationDialog = new()
            {
                Title = title,
                Caption = caption,
                Message = message,
                Owner = App.AppWindow
            };

            // GetIcon is an instance method, so the image can only be set after the window has
            // been constructed.
            notificationDialog.Image = notificationDialog.GetIcon(icon);
            notificationDialog.ShowDialog();
        }

        public NotificationDialog()
        {
            // This is set before InitializeComponent so that bindings declared in the XAML resolve
            // against this window's own properties.
            this.DataContext = this;
            InitializeComponent();

            // The native handle exists only once the window is shown, so the style change waits
            // for Loaded. Clearing WS_SYSMENU removes the title-bar close button and the system
            // menu.
            Loaded += (s, e) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var value = User32Dll.GetWindowLong(hwnd, GWL_STYLE);
                User32Dll.SetWindowLong(hwnd, GWL_STYLE, (int)(value & ~WS_SYSMENU));
            };
        }

        public string Caption
        {
            get
            {
                return _caption;
            }
            set
            {
                _caption = value;

                NotifyPropertyChanged();
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;

                NotifyPropertyChanged();
            }
        }

        public BitmapSource Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;

                NotifyPropertyChanged();
            }
        }

        private BitmapSource GetIcon(NotifyIcon iconType)
        {
            // The ToString text of the value is looked up as a public static property of
            // SystemIcons, so a value named Warning reads SystemIcons.Warning. A name with no such
            // property leaves iconProp null, and the GetValue call then throws.
            PropertyInfo iconProp = typeof(SystemIcons).GetProperty(iconType.ToString(),
                                    BindingFlags.Static | BindingFlags.Public);

            Icon icon = (Icon)iconProp.GetValue(null, null);

            // Int32Rect.Empty takes the whole icon, and the empty size options keep its native
            // size.
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                                                       BitmapSizeOptions.FromEmptyOptions());
        }
        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes the window and
            // returns control to ShowNotification.
            DialogResult = true;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the name of the calling setter, so each property raises its
        /// own change notification without passing a string.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
