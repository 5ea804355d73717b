namespace CybeLio.Desktop.Wpf {
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
