using System.Windows;

namespace MProcessClient;

public partial class App : Application
{
}
