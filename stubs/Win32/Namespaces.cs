// Namespaces of outside libraries that the command actions import without using a type from them.
namespace Seagull.BarTender.Print { }
namespace Seagull.BarTender.PrintServer.Repository { }
namespace Seagull.Framework.Tracing { }
namespace Seagull.Framework.Tracing.Compatibility { }
namespace Seagull.Framework.Win32.Shell { }
