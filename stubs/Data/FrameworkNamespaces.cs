// Stand-in for namespaces of the maker's Seagull.Framework that the database files import but
// use nothing from; they only have to exist.
namespace Seagull.Framework.Integration { }
namespace Seagull.Framework.PropertiesCheck { }
namespace Seagull.Framework.ExInterop { }
