/*
 * A tile that the platform pairs with the host: the device it presents and its category.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension
    {
        SOLNOTECBaseDevice device { get; }
        DeviceUxCategory category { get; }
    }
}

namespace SOLNOTEC.SDK.Definitions
{
    public enum DeviceUxCategory { PowerController }
}
