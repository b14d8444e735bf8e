// Stands in for the Seagull.Framework.Database namespace that WebRequestIntegration.cs imports. No
// type of it is used.
namespace Seagull.Framework.Database
{
}
