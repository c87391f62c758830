using System.Windows;

namespace KnockCFG
{
    public partial class App : Application
    {
    }
}
