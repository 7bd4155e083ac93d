using System;
using System.Collections.Generic;

namespace VNDBUtils
{
    /// <summary>
    /// The value of a multi-choice field: choice names separated by ';'.
    /// </summary>
    public class MultiChoiceValues
    {
        public MultiChoiceValues(string stored)
        {
            Values = new List<string>();
            foreach (string name in (stored ?? "").Split(';'))
            {
                if (name.Trim() != "")
                {
                    Values.Add(name.Trim());
                }
            }
        }

        public List<string> Values { get; }

        /// <summary>
        /// The IDs of the selected choices in the field's choice list; names not in the list are left out.
        /// </summary>
        public List<int> ValueIDs(Field f)
        {
            ChoiceTable choices = f.ChoiceValues;
            List<int> ids = new List<int>();
            foreach (string name in Values)
            {
                int id = choices.GetID(name);
                if (id != 0)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }
    }
}
