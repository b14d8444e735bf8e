namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Splits a print server address of the form "host[:port][\instance]". A missing port gives 0
    /// and a missing instance gives an empty name, so "vm" gives ("vm", 0, "") and
    /// "vm:5170\Second" gives ("vm", 5170, "Second").
    /// </summary>
    public class SimpleAddressParser
    {
        public SimpleAddressParser(string address)
        {
            string text = (address ?? string.Empty).Trim();
            int instanceSeparator = text.IndexOf('\\');
            InstanceName = instanceSeparator < 0 ? string.Empty : text.Substring(instanceSeparator + 1).Trim();
            if (instanceSeparator >= 0)
            {
                text = text.Substring(0, instanceSeparator);
            }

            int portSeparator = text.LastIndexOf(':');
            int port;
            if (portSeparator >= 0 && int.TryParse(text.Substring(portSeparator + 1), out port))
            {
                ServerPort = port;
                text = text.Substring(0, portSeparator);
            }
            ServerName = text.Trim();
        }

        public string ServerName { get; private set; }

        public int ServerPort { get; private set; }

        public string InstanceName { get; private set; }
    }
}
