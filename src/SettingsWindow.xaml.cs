/*
 * Edits settings in a modal window. The constructor copies a LauncherSettings into the controls,
 * and Save closes the window only when the RAM field holds a positive whole number. The caller
 * then reads a new LauncherSettings from GetSettings.
 */
using System.Windows;

namespace MidaLor
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(LauncherSettings settings)
        {
            InitializeComponent();

            // The enum's integer value is used as the item index, so the items must be listed as
            // KeepOpen, Minimize, Close.
            CmbLauncherBehavior.SelectedIndex = (int)settings.LauncherBehavior;
            TxtJavaPath.Text = settings.JavaPath;
            TxtMaximumRamMb.Text = settings.MaximumRamMb.ToString();
            TxtModpackUrl.Text = settings.ModpackUrl;
            TxtUpdateServerUrl.Text = settings.UpdateServerUrl;
        }

        // 編集後の値を新しい設定として返す（渡された設定は変更しない）
        public LauncherSettings GetSettings()
        {
            // int.Parse throws on non-numeric text, so call this only after the dialog has
            // returned true.
            return new LauncherSettings
            {
                LauncherBehavior = (LauncherBehavior)CmbLauncherBehavior.SelectedIndex,
                JavaPath = TxtJavaPath.Text.Trim(),
                MaximumRamMb = int.Parse(TxtMaximumRamMb.Text),
                ModpackUrl = TxtModpackUrl.Text.Trim(),
                UpdateServerUrl = TxtUpdateServerUrl.Text.Trim()
            };
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // For example "2048" passes, while "0", "-1" or "2GB" show the warning and keep the
            // window open.
            if (!int.TryParse(TxtMaximumRamMb.Text, out var maximumRamMb) || maximumRamMb <= 0)
            {
                MessageBox.Show("最大メモリには正の整数 (MB) を入力してください。",
                    "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
