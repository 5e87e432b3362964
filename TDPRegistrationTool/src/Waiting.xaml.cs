/*
 * Code-behind for the Waiting window; its constructor loads the markup that holds the spinner and
 * the message label.
 */
using System.Windows;

namespace TDPRegistrationTool
{
    /// <summary>
    /// Waiting.xaml の相互作用ロジック
    /// </summary>
    public partial class Waiting : Window
    {
        public Waiting()
        {
            InitializeComponent();
        }
    }
}
