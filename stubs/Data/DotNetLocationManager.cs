// Stand-in for the maker's location manager (Seagull.Librarian): the folder a product keeps an
// item in. The root is the SEAGULL_LOCATIONS environment variable, else CommonApplicationData/Seagull.
using System;
using System.IO;

namespace Seagull.Librarian.LocationSetup
{
    public class DotNetLocationManager
    {
        public string GetLocation(string product, string item)
        {
            string root = Environment.GetEnvironmentVariable("SEAGULL_LOCATIONS");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Seagull");
            }
            return Path.Combine(root, product, item);
        }
    }
}
