// Namespaces of outside libraries that the e-mail files import without using a type from them.
namespace Seagull.Framework.Net.Mail { }
namespace Seagull.Performance.APM { }
namespace Seagull.Performance.IPC { }
namespace Seagull.Services.Services { }
namespace Seagull.Framework.Data { }
namespace Seagull.Framework.EncryptedPasswordUtility { }
namespace Seagull.Framework.PropertiesCheck { }
