/*
 * Code-behind for the Waiting window; its constructor loads the markup that holds the spinner and
 * the message label.
 */
using CommonLib;
using System.Media;
using System.Windows;
using System.Windows.Controls;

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
