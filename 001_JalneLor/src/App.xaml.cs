using System.Windows;

namespace JalneLor
{
    public partial class App : Application
    {
    }
}
