// CleanupService.cs names these WPF namespaces without using them; the WPF runtime is not on Linux,
// so they are declared empty here to let the services compile on their own.
namespace System.Windows { }
namespace System.Windows.Controls { }
namespace System.Windows.Media.Animation { }
namespace System.Windows.Media.Effects { }
namespace System.Windows.Shapes { }
namespace System.Windows.Threading { }
