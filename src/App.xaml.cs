using System.Windows;

namespace ArtNetMediaBridge;

public partial class App : Application
{
}
