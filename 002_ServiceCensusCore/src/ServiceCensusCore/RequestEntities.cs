using System.Collections.Generic;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>
    /// The add-asset settings: the fields that can be and are chosen for adding assets, and the
    /// fields that can be and are chosen to tell assets apart.
    /// </summary>
    public class AddAssetSettings
    {
        public List<FieldSimple> AllPossibleFields { get; set; }
        public List<FieldSimple> SelectedPossibleFields { get; set; }
        public List<FieldSimple> AllPossibleUniqueFields { get; set; }
        public List<FieldSimple> SelectedUniqueFields { get; set; }
    }

    public class FieldSimple
    {
        public int ID { get; set; }
        public string Caption { get; set; }
    }
}
