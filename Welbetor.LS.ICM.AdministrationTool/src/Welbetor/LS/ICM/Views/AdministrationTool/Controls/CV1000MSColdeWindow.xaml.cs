using System.Windows;

namespace Welbetor.LS.ICM.Views.AdministrationTool.Controls
{
    /// <summary>
    /// CV1000 の MS CODE シートを表示するウィンドウ
    /// </summary>
    public partial class CV1000MSColdeWindow : Window
    {
        public CV1000MSColdeWindow()
        {
            InitializeComponent();
        }
    }
}
