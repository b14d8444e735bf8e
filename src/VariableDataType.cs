namespace Seagull.Integrations
{
    /// <summary>
    /// The type a condition compares a variable as.
    /// </summary>
    public enum VariableDataType
    {
        Text,
        Decimal
    }
}
