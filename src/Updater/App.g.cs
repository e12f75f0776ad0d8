#pragma warning disable 1591

namespace Updater {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        public App() {
        }
    }
}

#pragma warning restore 1591
