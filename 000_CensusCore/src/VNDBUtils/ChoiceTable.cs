using System;
using System.Collections.Generic;
using System.Data;

namespace VNDBUtils
{
    /// <summary>
    /// The choice list of one field, kept in tblChoice. Names and aliases are compared ignoring case.
    /// </summary>
    public class ChoiceTable
    {
        private readonly Field _field;
        private readonly VNDataStore _store;

        public ChoiceTable(Field field, VNDataStore store)
        {
            _field = field;
            _store = store;
        }

        public List<ChoiceValue> GetChoices()
        {
            List<ChoiceValue> choices = new List<ChoiceValue>();
            DataTable table = _store.Query("SELECT nID, Name, Alias FROM tblChoice WHERE FieldID = @p0 ORDER BY nID", _field.ID);
            foreach (DataRow row in table.Rows)
            {
                choices.Add(new ChoiceValue
                {
                    ID = Convert.ToInt32(row["nID"]),
                    Name = row.Get("Name"),
                    Alias = row.Get("Alias")
                });
            }
            return choices;
        }

        public bool ValueExists(string name)
        {
            return FindByName(GetChoices(), name) != null;
        }

        /// <summary>
        /// Adds the choice unless one of that name exists; returns the ID either way.
        /// </summary>
        public int AddChoiceToDB(string name)
        {
            ChoiceValue existing = FindByName(GetChoices(), name);
            if (existing != null)
            {
                return existing.ID;
            }
            _store.ExecuteNonQuery("INSERT INTO tblChoice (FieldID, Name) VALUES (@p0, @p1)", _field.ID, name);
            return (int)_store.LastInsertRowId();
        }

        /// <summary>
        /// The name of the first choice whose alias (or else whose name, or else whose ID) is the
        /// given text; rc is that choice's ID, -5555 (no ID) when there is none.
        /// </summary>
        public string FirstNameFromAlias(string alias, out int rc)
        {
            List<ChoiceValue> choices = GetChoices();
            ChoiceValue choice = choices.Find(c => Same(c.Alias, alias)) ?? FindByName(choices, alias) ?? choices.Find(c => c.ID.ToString() == alias);
            rc = choice == null ? -5555 : choice.ID;
            return choice == null ? "" : choice.Name;
        }

        public string GetName(int id)
        {
            ChoiceValue choice = GetChoices().Find(c => c.ID == id);
            return choice == null ? "" : choice.Name;
        }

        /// <summary>
        /// The ID of the choice whose name or alias is the given text, 0 when there is none.
        /// </summary>
        public int GetID(string name)
        {
            List<ChoiceValue> choices = GetChoices();
            ChoiceValue choice = FindByName(choices, name) ?? choices.Find(c => Same(c.Alias, name));
            return choice == null ? 0 : choice.ID;
        }

        private static ChoiceValue FindByName(List<ChoiceValue> choices, string name)
        {
            return choices.Find(c => Same(c.Name, name));
        }

        private static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
