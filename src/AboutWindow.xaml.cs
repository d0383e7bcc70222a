namespace TracesDataFileConverter
{
    using System.Windows;

    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();

            // The main window holds the name and version line that its title shows.
            DataContext = Application.Current.MainWindow;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
