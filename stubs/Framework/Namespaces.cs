// Namespaces of outside libraries that the library's files import without using a type from them.
namespace Seagull.Framework { }
namespace Seagull.Framework.Templates { }
namespace Seagull.Framework.Expressions { }
namespace Seagull.BarTender.Services { }
namespace Seagull.Data.Core { }
namespace Seagull.Repository { }
namespace DevExpress.Data.Expression { }
namespace Seagull.BtSystem.Support.Actions { }
