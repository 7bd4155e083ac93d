/*
 * Builds AddAssetSettings from the configuration project for two field groups, regular and unique.
 * For each group it reads every available choice, then the choices selected on a fixed
 * configuration record, and keeps only selections that exist as fields in the assets project. Load
 * runs the four loaders in order. The order matters because the unique-field loader reads
 * SelectedPossibleFields, which the second loader fills. Every list is deduplicated by field ID,
 * and each loader returns early, leaving its list unset, when its configuration field is missing.
 */
using MqUtilsNET;
using MqCenCore;
using System.Collections.Generic;
using VNDBUtils;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore
{
    public partial class AddAssetConfig
    {
        /// <summary>
        /// Configuration-project record whose multi-choice values hold the selections; both
        /// selection loaders read it.
        /// </summary>
        private const int ADD_ASSETS_TO_CENSUS_RECORD_ID = 32;

        public AddAssetSettings Settings;

        public AddAssetConfig(MqCensusSessionCore session)
        {
            Settings = new AddAssetSettings();
            _session = session;
        }

        public void Load()
        {
            VNProject configProject = _session.Projects.Get(VNProject.ProjTemplate.Configuration);
            
            VNProject targetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            LoadAllPossibleFields(configProject);

            LoadSelectedPossibleFields(configProject, targetProject);

            LoadAllPossibleUniqueFields(configProject);

            LoadSelectedUniqueFields(configProject, targetProject);

        }

        private void LoadAllPossibleFields(VNProject configProject)
        {
            Field allFieldsFld = configProject.Fields.GetField(ConfigurationItem.DtsFields.AddAssetsFields);

            if (allFieldsFld == null) return;

            this.Settings.AllPossibleFields = new List<FieldSimple>();
            
            List<ChoiceValue> allFlds = allFieldsFld.ChoiceValues.GetChoices();
            foreach (ChoiceValue cv in allFlds)
            {
                FieldSimple fld = new FieldSimple();
                fld.ID = cv.ID;
                fld.Caption = cv.Name;

                // When several choices share an ID, only the first caption seen is kept.
                if (Settings.AllPossibleFields.Exists(x => x.ID == fld.ID))
                {
                    continue;
                }
                Settings.AllPossibleFields.Add(fld);
            }
        }

        private void LoadSelectedPossibleFields(VNProject configProject, VNProject assetsProject)
        {
            Field allFieldsFld = configProject.Fields.GetField(ConfigurationItem.DtsFields.AddAssetsFields);

            if (allFieldsFld == null) return;

            this.Settings.SelectedPossibleFields = new List<FieldSimple>();

            DtsRecord addAssetRecord = configProject.Records.GetRecord(ADD_ASSETS_TO_CENSUS_RECORD_ID);
            MultiChoiceValues selectedFlds = addAssetRecord.GetFieldValueMC(ConfigurationItem.DtsFields.AddAssetsFields);
            // If nothing is selected, SelectedPossibleFields stays an empty list rather than null.
            if (selectedFlds == null) return;

            List<int> fldIDs = selectedFlds.ValueIDs(allFieldsFld);

            foreach (int fldID in fldIDs)
            {
                // Selected IDs that are not fields of the assets project are skipped. The caption
                // comes from the assets field's label, not from the choice name.
                if (!assetsProject.Fields.Exists(fldID)) continue;

                FieldSimple fld = new FieldSimple();
                fld.ID = fldID;
                fld.Caption = ((DtsFieldDef)assetsProject.Fields.GetField(fldID)).LabelCaption;

                if (Settings.SelectedPossibleFields.Exists(x => x.ID == fld.ID))
                {
                    continue;
                }
                Settings.SelectedPossibleFields.Add(fld);
            }
        }

        /// <summary>
        /// Same steps as LoadAllPossibleFields, but over the unique-fields configuration field.
        /// </summary>
        private void LoadAllPossibleUniqueFields(VNProject configProject)
        {
            Field allFieldsFld = configProject.Fields.GetField(ConfigurationItem.DtsFields.AddAssetsUniqueFields);

            if (allFieldsFld == null) return;

            this.Settings.AllPossibleUniqueFields = new List<FieldSimple>();

            List<ChoiceValue> allFlds = allFieldsFld.ChoiceValues.GetChoices();
            foreach (ChoiceValue cv in allFlds)
            {
                FieldSimple fld = new FieldSimple();
                fld.ID = cv.ID;
                fld.Caption = cv.Name;

                if (Settings.AllPossibleUniqueFields.Exists(x => x.ID == fld.ID))
                {
                    continue;
                }
                Settings.AllPossibleUniqueFields.Add(fld);
            }
        }

        /// <summary>
        /// This fills SelectedUniqueFields even when nothing is selected as unique, because the
        /// serial number and asset tag checks at the end run regardless.
        /// </summary>
        private void LoadSelectedUniqueFields(VNProject configProject, VNProject assetsProject)
        {
            Field allFieldsFld = configProject.Fields.GetField(ConfigurationItem.DtsFields.AddAssetsUniqueFields);

            if (allFieldsFld == null) return;

            this.Settings.SelectedUniqueFields = new List<FieldSimple>();

            DtsRecord addAssetRecord = configProject.Records.GetRecord(ADD_ASSETS_TO_CENSUS_RECORD_ID);
            MultiChoiceValues selectedFlds = addAssetRecord.GetFieldValueMC(ConfigurationItem.DtsFields.AddAssetsUniqueFields);
            if (selectedFlds != null)
            {
                List<int> fldIDs = selectedFlds.ValueIDs(allFieldsFld);
                // Asset type is added first so that it leads SelectedUniqueFields. The loop then
                // meets it again, and AddSettingUniqueField drops the duplicate.
                if (fldIDs.Exists(x => x == Asset.DtsFields.AssetTypeFull.ID))
                {
                    AddSettingUniqueField(assetsProject, Asset.DtsFields.AssetTypeFull.ID);
                }
                foreach (int fldID in fldIDs)
                {
                    AddSettingUniqueField(assetsProject, fldID);
                }
            }

            // Serial number and asset tag become unique fields whenever they were chosen as
            // regular fields, even if they were not selected as unique; this relies on
            // SelectedPossibleFields being loaded first.
            if (Settings.SelectedPossibleFields.Exists(x => x.ID == Asset.DtsFields.SerialNumber.ID))
            {
                AddSettingUniqueField(assetsProject, Asset.DtsFields.SerialNumber.ID);
            }
            if (Settings.SelectedPossibleFields.Exists(x => x.ID == Asset.DtsFields.AssetTag.ID))
            {
                AddSettingUniqueField(assetsProject, Asset.DtsFields.AssetTag.ID);
            }
        }

        /// <summary>
        /// Adds one assets-project field to SelectedUniqueFields and ignores IDs missing from the
        /// project or already present, so callers can pass the same ID more than once.
        /// </summary>
        private void AddSettingUniqueField(VNProject assetsProject, int fldID)
        {
            if (assetsProject.Fields.Exists(fldID) == false)
            {
                return;
            }

            FieldSimple fld = new FieldSimple();
            fld.ID = fldID;
            fld.Caption = ((DtsFieldDef)assetsProject.Fields.GetField(fldID)).LabelCaption;

            if (Settings.SelectedUniqueFields.Exists(x => x.ID == fld.ID))
            {
                return;
            }
            Settings.SelectedUniqueFields.Add(fld);
        }
    }
}
