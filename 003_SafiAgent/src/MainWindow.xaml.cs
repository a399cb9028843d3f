/*
 * Defines the main window, which hides itself as soon as it is initialized so the agent shows
 * nothing on screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SafiAgent
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();            
        }

        protected override void OnInitialized(EventArgs e)
        {
            Hide();

            base.OnInitialized(e);
        }
    }
}
