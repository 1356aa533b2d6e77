using System.Management.Automation;

namespace Dorletia.Infrastructure
{
    public class ExchangeDatabase
    {
        public string logfolderpath { get; set; }
        public string edbfilepath { get; set; }

        public static explicit operator ExchangeDatabase(PSObject p)
        {
            return new ExchangeDatabase
            {
                logfolderpath = (string)p.Properties["logfolderpath"].Value,
                edbfilepath = (string)p.Properties["edbfilepath"].Value
            };
        }
    }
}
