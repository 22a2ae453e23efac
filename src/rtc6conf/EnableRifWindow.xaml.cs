/*
 * Dialog whose OK button copies the rbTemp radio button's checked state into EnableTemp and closes
 * with a true DialogResult.
 */
using System.Windows;

namespace rtc6conf
{
    public partial class EnableRifWindow : Window
    {
        public bool EnableTemp = true;

        public EnableRifWindow()
        {
            this.InitializeComponent();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            EnableTemp = rbTemp.IsChecked == true;
            DialogResult = true;
        }
    }
}
