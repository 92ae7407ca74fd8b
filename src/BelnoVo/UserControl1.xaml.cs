/*
 * User control that hands a fixed message to a handler the parent assigns to its public delegate
 * field whenever its button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using BelnoVo;

namespace BelnoVo
{
    /// <summary>
    /// UserControl1.xaml 的交互逻辑
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        public DisplayTextDelegate DisplayTextFather;
        public delegate void DisplayTextDelegate(string str);

        public UserControl1()
        {
            InitializeComponent();
        }

        private void ButtonClick_Start_upddate(object sender, RoutedEventArgs e)
        {
            // Throws NullReferenceException if no handler has been assigned before the click.
            DisplayTextFather("委托父窗口显示");
           
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
