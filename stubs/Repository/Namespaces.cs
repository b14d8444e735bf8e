// Namespaces of outside libraries that the file jobs import without using a type from them.
namespace Seagull.Framework.Diagnostics.TraceSwitch { }
