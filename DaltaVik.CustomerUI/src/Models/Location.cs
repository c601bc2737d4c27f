/*
 * Plain data holders for customer locations. Each Location describes a customer site, a piece of
 * equipment there and flags for equipment, meter, service and sales rights. LocationList only
 * wraps a list of them.
 */
using System.Collections.Generic;
using System.Web;
using DG.DB;

namespace DaltaVik.CustomerUI.Models
{
    public class Location
    {
        public int CustomerID;
        public string Customer = "";
        public bool CurrentLocation;
        public string Display = "";
        public string CustomerNumber = "";
        public int WebFeatures;
        public string EquipmentNumber = "";
        public int EquipmentID;
        public int EquipLocationID;
        public bool EquipRight, MeterRight, ServiceRight, SalesRight;
    }


    public class LocationList
    {
        public List<Location> Locations = new List<Location>();
    }
}
