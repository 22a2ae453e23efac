using System.Windows;

namespace rtc6conf
{
    public partial class App : Application
    {
    }
}
