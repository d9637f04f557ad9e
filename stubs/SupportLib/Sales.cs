// Stand-in for the maker's account-service client library (SupportLib): what billing reports.
using System.Collections.Generic;

namespace SupportLib
{
    public class SaleDescription
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool NeedActivate { get; set; }
        public List<HardwareDescription> HardwareList { get; set; } = new List<HardwareDescription>();
    }

    public class SaleHardwareAccessibility
    {
        public SaleDescription Sale { get; set; }
        public int Cost { get; set; }

        public override string ToString()
        {
            return Sale.Name + " (" + Cost + ")";
        }
    }

    /// <summary>Оборудование, на которое активирована покупка</summary>
    public class HardwareDescription
    {
    }
}
