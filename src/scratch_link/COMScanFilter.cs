/*
 * Reads an optional VID and PID from a JSON filter object, and reports the filter as empty when
 * both are blank.
 */
using Newtonsoft.Json.Linq;
using scratch_link.Properties;

namespace scratch_link
{
    internal class COMScanFilter
    {

        public string VID { get; } // 供应商编號
        public string PID { get; } // 商品編號

        public bool IsEmpty
        {

            get
            {
                return string.IsNullOrWhiteSpace(VID) && string.IsNullOrWhiteSpace(PID);
            }
        }

        internal COMScanFilter(JToken filter)
        {
            // A token that is not a JSON object makes this cast throw.
            var filterObject = (JObject)filter;

            // A missing key leaves that property null, which IsEmpty treats as blank.
            if (filterObject.TryGetValue(Resources.scanFilter_VID, out var value))
                VID = value.ToString();


            if (filterObject.TryGetValue(Resources.scanFilter_PID, out value))
                PID = value.ToString();

        }

    }
}
