/*
 * Declares a private census session field in four service classes across two namespaces, through
 * partial class declarations.
 */
using MqCenCore;

namespace ServiceCensusCore
{
    public partial class AddAssetConfig
    {
        private MqCensusSessionCore _session;
    }

    public partial class ExternalLogon
    {
        private MqCensusSessionCore _session;
    }

    public partial class GoogleDeviceActionExecuter
    {
        private MqCensusSessionCore _session;
    }
}

namespace GSuiteAPI
{
    public partial class GSuiteClient
    {
        private MqCensusSessionCore _session;
    }
}
