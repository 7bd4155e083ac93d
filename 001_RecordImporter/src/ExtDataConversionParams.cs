using System.Collections.Generic;

namespace RecordImporter
{
    /// <summary>
    /// Where a conversion writes its file, and the extra columns it adds.
    /// </summary>
    public class ExtDataConversionParams
    {
        public IList<string> AdditionalFields { get; set; }
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
    }
}
