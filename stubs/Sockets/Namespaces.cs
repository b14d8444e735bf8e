// Stand-in for namespaces of the maker's libraries that the socket and serial files import but
// use nothing from; they only have to exist.
namespace Seagull.Framework.Minimatch { }
namespace Seagull.Framework.Common { }
namespace Seagull.Framework.Data { }
namespace Seagull.BtSystem.Library { }
namespace Seagull.BarTender.Print { }
namespace Seagull.BarTender.Print.Database { }
namespace Seagull.BarTender.Print.IO { }
