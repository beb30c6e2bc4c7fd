/*
 * Builds a modal message box at run time. Show sets the title, message text and icon image, then
 * AddButtons creates one button per choice in the requested MessageBoxButton set. ShowDialog
 * blocks until a button click records its MessageBoxResult in Result and closes the window. The
 * box is owned by the main application window and kept off the taskbar. Its window icon is removed
 * once the native window exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace AgentConfig
{
    /// <summary>
    /// Interaction logic for NotifyBox.xaml
    /// </summary>
    public partial class NotifyBox : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private BitmapSource iconImage;

        /// <summary>
        /// Result keeps its default, MessageBoxResult.None, if the window is closed by some means
        /// other than one of its buttons.
        /// </summary>
        private MessageBoxResult Result;

        public NotifyBox()
        {
            this.DataContext = this;
            InitializeComponent();
            // The Window style keyed by type is applied explicitly because implicit type-keyed
            // styles are not picked up by derived window classes.
            this.Style = (Style)FindResource(typeof(Window));
            this.ShowInTaskbar = false;
            this.Owner = App.AppWindow;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native window exists only from OnSourceInitialized onward, so the icon is
            // removed here rather than in the constructor.
            User32Dll.RemoveIcon(this);
        }

        /// <summary>
        /// Buttons appear in the order they are added. The first button in each case is the
        /// default, which the Enter key triggers.
        /// </summary>
        private void AddButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    {
                        AddButton("OK", MessageBoxResult.Cancel, true);
                        break;
                    }
                case MessageBoxButton.OKCancel:
                    {
                        AddButton("OK", MessageBoxResult.OK, true);
                        AddButton("Отмена", MessageBoxResult.Cancel);
                        break;
                    }
                case MessageBoxButton.YesNo:
                    {
                        AddButton("Да", MessageBoxResult.Yes, true);
                        AddButton("Нет", MessageBoxResult.No);
                        break;
                    }
                case MessageBoxButton.YesNoCancel:
                    {
                        AddButton("Да", MessageBoxResult.Yes, true);
                        AddButton("Нет", MessageBoxResult.No);
                        AddButton("Отмена", MessageBoxResult.Cancel);
                        break;
                    }
                // Any other value, including an undefined one, falls back to a single default
                // Cancel button.
                default:
                    {
                        AddButton("Отмена", MessageBoxResult.Cancel, true);
                        break;
                    }
            }
        }

        /// <summary>
        /// Buttons whose result is Cancel or No are marked IsCancel, so the Escape key activates
        /// them.
        /// </summary>
        private static bool IsCancelResult(MessageBoxResult result)
        {
            return MessageBoxResult.Cancel == result || MessageBoxResult.No == result;
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault = false)
        {
            Button button = new()
            {
                Content = text,
                IsDefault = isDefault,
                IsCancel = IsCancelResult(result)
            };

            // Each handler captures its own result. Result is stored before DialogResult is set
            // because setting DialogResult closes the window, after which Show reads Result.
            button.Click += (object o, RoutedEventArgs args) =>
            {
                Result = result;
                DialogResult = true;
            };

            ButtonContainer.Children.Add(button);
        }

        public static MessageBoxResult Show(string caption, string message, MessageBoxButton buttons, Icon icon)
        {
            // The nested initializer sets Text on the MessageContainer element, which already
            // exists because InitializeComponent ran in the constructor before the initializer.
            NotifyBox noticeWindow = new()
            {
                Title = caption,
                MessageContainer =
                {
                    Text = message
                },
                Image = IconManager.GetBitmapForIcon(icon)
            };

            // Buttons must be added before ShowDialog, which blocks until one of them closes the
            // window.
            noticeWindow.AddButtons(buttons);

            noticeWindow.ShowDialog();

            return noticeWindow.Result;
        }

        public BitmapSource Image
        {
            get
            {
                return iconImage;
            }
            set
            {
                iconImage = value;

                NotifyPropertyChanged();
            }
        }
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
