namespace CybeLio.Desktop.Wpf;

public partial class App : System.Windows.Application
{
}
