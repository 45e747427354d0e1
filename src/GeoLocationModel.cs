/*
 * Plain data holders: LocationEventArgs carries a coordinate pair plus country code and state, and
 * OsCountryItems pairs a country code with a display name.
 */
using System;

namespace MobileTechnician
{
    // 現在のロケーション情報の取得
    public class LocationEventArgs : EventArgs
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public String CountryCode { get; set; }
        public String State { get; set; }
    }

    public class OsCountryItems
    {
        public String CountryCode { get; set; }
        public String CountryName { get; set; }
    }
}
