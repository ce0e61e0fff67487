using System.Windows;

namespace DorlaLia
{
    public partial class App : Application
    {
    }
}
