/*
 * Runs a modal CIEC login dialog that shows a base64-encoded captcha image for a given RFC. The
 * caller reads Rfc, Password and CaptchaText after ShowDialog returns true. The dialog closes with
 * true only after both the password and the captcha text are filled in. Cancel closes with false.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class CiecLoginDialog : Window
    {
        public string Rfc { get; private set; } = string.Empty;
        public string Password { get; private set; } = string.Empty;
        public string CaptchaText { get; private set; } = string.Empty;

        public CiecLoginDialog(string captchaBase64, string rfc)
        {
            InitializeComponent();

            // The owner is the application's main window, so the dialog centers on it and stays
            // above it.
            Owner = System.Windows.Application.Current.MainWindow;

            // Rfc stays the value passed in; the text box only displays it and is never read back.
            Rfc = rfc;
            RfcTextBox.Text = rfc;

            // Decode and display the captcha image
            if (!string.IsNullOrWhiteSpace(captchaBase64))
            {
                try
                {
                    // Invalid base64 or bytes that do not decode as an image land in the catch,
                    // and the image area collapses.
                    var imageBytes = System.Convert.FromBase64String(captchaBase64);
                    using var ms = new MemoryStream(imageBytes);
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads all pixels during EndInit, which allows the MemoryStream to be
                    // disposed when the try block ends.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    CaptchaImage.Source = bitmap;
                }
                catch
                {
                    CaptchaImage.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                CaptchaImage.Visibility = Visibility.Collapsed;
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Password = PasswordBox.Password;
            // The captcha text is trimmed, but the password is kept exactly as typed.
            CaptchaText = CaptchaTextBox.Text.Trim();

            // The password is checked first, then the captcha. Each failure keeps the dialog open
            // and moves focus to the empty field.
            if (string.IsNullOrWhiteSpace(Password))
            {
                MessageBox.Show(this, "La contraseña CIEC es obligatoria.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                PasswordBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(CaptchaText))
            {
                MessageBox.Show(this, "El código captcha es obligatorio.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                CaptchaTextBox.Focus();
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
