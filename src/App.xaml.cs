using System.Windows;

namespace ObbeLix.Client
{
    public partial class App : Application
    {
    }
}
