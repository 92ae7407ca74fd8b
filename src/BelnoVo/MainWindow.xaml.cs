/*
 * Shows text in DisplayTextBlock: the constructor hands DisplayText to
 * UpdateControl.DisplayTextFather, so whatever calls that delegate sets the block.
 */
using System.Windows;

namespace BelnoVo
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            UpdateControl.DisplayTextFather = DisplayText;
        }

        private void DisplayText(string str)
        {
            DisplayTextBlock.Text = str;
        }
    }
}
