/*
 * Lets Json.NET build IGatewayConfig values by always creating a concrete Gateway.
 */
using Newtonsoft.Json.Converters;

namespace Watchdog.Common;

public class GatewayConverter : CustomCreationConverter<IGatewayConfig>
{
    public override IGatewayConfig Create(Type objectType)
    {
        return new Gateway();
    }
}
