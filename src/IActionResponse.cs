namespace Seagull.Integrations
{
    /// <summary>
    /// The response an action run leaves in its context.
    /// </summary>
    public interface IActionResponse
    {
        ActionResult Result { get; set; }
    }
}
