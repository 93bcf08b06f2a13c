/*
 * Shows the About dialog, whose two buttons open an external page through Cmd.OpenUrl and then add
 * an Info entry to the shared Logger; the log line is written even when opening the page fails.
 */
using System.Windows;
using TalroVia.Core;

namespace TalroVia
{
    public partial class AboutWindow : Window
    {
        private const string DouyinUrl = "https://www.douyin.com/user/example-author";
        private const string BlogUrl = "https://www.prirafen.example";

        public AboutWindow()
        {
            InitializeComponent();
        }

        private void BtnDouyin_Click(object sender, RoutedEventArgs e)
        {
            Cmd.OpenUrl(DouyinUrl);
            Logger.Info("已打开作者抖音主页");
        }

        private void BtnBlog_Click(object sender, RoutedEventArgs e)
        {
            Cmd.OpenUrl(BlogUrl);
            Logger.Info("已打开赵师傅博客：www.prirafen.example");
        }
    }
}
