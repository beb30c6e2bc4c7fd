/*
 * Hosts an IUserDataControl panel inside a modal, owned window and manages the data round trip.
 * Perform loads data and messages into the panel and blocks on ShowDialog, and the OK handler
 * closes the dialog only after the panel validates. Callers read the result with GetData after
 * Perform returns true.
 */
namespace AgentConfig
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class BaseDialog
    {
        /// <summary>
        /// Set once by SetUserControl in the constructor; every data, validation and result call is
        /// forwarded to it.
        /// </summary>
        private IUserDataControl userDataControl;

        public BaseDialog(string caption, UserControl userControl, bool showInTaskbar = false)
        {
            InitializeComponent();
            Style = (Style) FindResource(typeof(Window));
            Title = caption;
            ShowInTaskbar = showInTaskbar;
            // Making the application window the owner keeps this dialog above it and tied to it.
            Owner = App.AppWindow;
            SetUserControl(userControl);
        }

        /// <summary>
        /// The native window handle exists from this point, so the Win32 title-bar changes are made
        /// here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            User32Dll.HideMinimizeAndMaximizeButtons(this);
            User32Dll.RemoveIcon(this);
        }

        private void SetUserControl(UserControl userControl)
        {
            // Only panels implementing IUserDataControl are accepted, because the dialog must
            // forward SetData, GetData and Validate to them.
            if (userControl is IUserDataControl dataControl)
            {
                userDataControl = dataControl;
                ContentPanel.Children.Clear();
                ContentPanel.Children.Add(userControl);
            }
            else
            {
                throw new ArgumentException(userControl.GetType()?.ToString() + " is not RctUserControl");
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // When validation fails, DialogResult stays unset and the dialog remains open with the
            // panel's error shown, so the user can correct the input.
            if (Validate())
            {
                DialogResult = true;
            }
        }

        public bool Perform(object data = null, string info = null, string error = null)
        {
            // Data and messages must be loaded before ShowDialog, which blocks until the dialog
            // closes.
            SetData(data, info, error);
            return ShowDialog() == true;
        }

        private void SetData(object data, string info, string error)
        {
            SetWarning(info);
            SetError(error);
            userDataControl.SetData(data);
        }

        public object GetData()
        {
            return userDataControl.GetData();
        }

        private bool Validate()
        {
            bool result = userDataControl.Validate(out string message);
            if (!result)
            {
                SetError(message);
            }

            return result;
        }

        private void SetWarning(string text)
        {
            // A null or whitespace text hides the info panel; null is shown as an empty string.
            PanelInfo.HideElement(string.IsNullOrWhiteSpace(text));
            TextWarning.Text = text ?? "";
        }

        private void SetError(string text)
        {
            PanelError.HideElement(string.IsNullOrWhiteSpace(text));
            TextError.Text = text ?? "";
        }
    }
}
