/*
 * Creates the main window from its XAML and hides it as soon as it is initialized.
 */
using System;
using System.Windows;

namespace CaldaLio
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            this.Hide();
            base.OnInitialized(e);
        }
    }
}
