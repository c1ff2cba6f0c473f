// The strongly typed class of Resources.resx, written in the form that Visual Studio generates.
namespace scratch_link.Properties
{
    using System.Resources;

    internal class Resources
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("scratch_link.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>The filter key of the USB vendor id: "vid".</summary>
        internal static string scanFilter_VID => ResourceManager.GetString("scanFilter_VID");

        /// <summary>The filter key of the USB product id: "pid".</summary>
        internal static string scanFilter_PID => ResourceManager.GetString("scanFilter_PID");
    }
}
