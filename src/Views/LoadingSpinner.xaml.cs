/*
 * Code-behind for a loading spinner; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObbeLix.Client.Views
{
    public partial class LoadingSpinner : UserControl
    {
        public LoadingSpinner()
        {
            InitializeComponent();
        }
    }
}
