using System;

using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// The resume point of a paged import, kept in the rule's ResumePoint field: the last item
    /// (serial number) of the last page that was finished, "" when the last run finished.
    /// Items come sorted, so a page whose last item is not after the resume point was done.
    /// </summary>
    public class ImportContinuation
    {
        public ImportContinuation(ImportRule rule)
        {
            LastImportedItem = rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ResumePoint);
            if (!string.IsNullOrEmpty(LastImportedItem))
            {
                MqEventLog.LogInformation("Import of rule " + rule.ID + " resumes after " + LastImportedItem);
            }
        }

        public string LastImportedItem { get; private set; }

        public bool IsPageAlreadyProcessed(string lastSerialInPage, int runningTotal, int currentPage)
        {
            bool processed = IsDone(lastSerialInPage, LastImportedItem);
            if (processed)
            {
                MqEventLog.LogInformation("Page " + currentPage + " (items from " + (runningTotal + 1) + ") was imported before, skipped");
            }
            return processed;
        }

        /// <summary>
        /// True when the item is not after the resume point, so it was imported before.
        /// </summary>
        public static bool IsDone(string item, string resumePoint)
        {
            return !string.IsNullOrEmpty(resumePoint) && string.CompareOrdinal(item ?? "", resumePoint) <= 0;
        }

        /// <summary>
        /// Adds the resume point to the values that the caller saves to the rule.
        /// </summary>
        public void SetResumePoint(string lastItem, FieldValueCollection valuesToSave)
        {
            valuesToSave.Add(ConfigurationItem.DtsFields.ResumePoint, lastItem ?? "");
        }
    }
}
