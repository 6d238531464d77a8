using System.Windows;

namespace Synevo.Desktop;

public partial class App : Application
{
}
