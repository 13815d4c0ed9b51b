/*
 * Builds a window entirely in code: fixed in size, centred on the screen and sized to its content,
 * one line of text above an OK button that closes it.
 */
namespace NorvoZo.WPF.Barcode
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// A modal reminder that the control runs as a trial version, with a button that closes it.
    /// </summary>
    internal class TrialVersionDialog : Window
    {
        public TrialVersionDialog()
        {
            Title = "Trial Version";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Button btnClose = new Button();
            btnClose.Content = "OK";
            // As both default and cancel button, OK is clicked by Enter as well as Escape, so
            // either key closes the window.
            btnClose.IsDefault = true;
            btnClose.IsCancel = true;
            btnClose.MinWidth = 75;
            btnClose.Margin = new Thickness(0, 12, 0, 0);
            btnClose.HorizontalAlignment = HorizontalAlignment.Right;
            btnClose.Click += delegate { Close(); };

            StackPanel spContent = new StackPanel();
            spContent.Margin = new Thickness(16);
            spContent.Children.Add(new TextBlock { Text = "This barcode control is a trial version." });
            spContent.Children.Add(btnClose);
            Content = spContent;
        }
    }
}
