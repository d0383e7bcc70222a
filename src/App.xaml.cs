namespace TracesDataFileConverter
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
