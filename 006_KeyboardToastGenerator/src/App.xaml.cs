using System.Windows;

namespace KeyboardToastGenerator
{
    public partial class App : Application
    {
    }
}
