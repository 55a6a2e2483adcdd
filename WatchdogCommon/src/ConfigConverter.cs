/*
 * Lets Json.NET build IAppConfigs values by always creating a concrete Configs.
 */
using Newtonsoft.Json.Converters;

namespace Watchdog.Common;

public class ConfigConverter : CustomCreationConverter<IAppConfigs>
{
    public override IAppConfigs Create(Type objectType)
    {
        return new Configs();
    }
}
