// The namespace that WebRequestIntegrationResponseActionSummary.cs imports. No type of it is used.
namespace Seagull.Integrations.Web
{
}
