/*
 * Gives each of the two import-rule partial classes a private project field.
 */
using MqCenCore;

namespace RecordImporter
{
    public partial class AssetImportRule
    {
        private VNProject _projectAssets;
    }

    public partial class UserImportRule
    {
        private VNProject _projectUsers;
    }
}
