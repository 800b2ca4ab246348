// Stand-in for the code that the WinUI XAML compiler generates from src/App.xaml on Windows
// (App.InitializeComponent for the empty App.xaml and the program's Main). That compiler cannot run
// on Linux, so the project compiles this file only where '$(OS)' != 'Windows_NT'.
namespace PageBridge.Windows;

public partial class App
{
    private void InitializeComponent() { }

    [global::System.STAThread]
    private static void Main(string[] args)
    {
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start(_ =>
        {
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
