using System.Windows;

namespace Optimiseur
{
    public partial class App : Application
    {
    }
}
