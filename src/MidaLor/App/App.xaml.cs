using System.Windows;

namespace MidaLor
{
    public partial class App : System.Windows.Application
    {
    }
}
