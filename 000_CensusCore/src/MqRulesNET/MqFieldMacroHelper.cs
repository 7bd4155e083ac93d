using System;
using MqCenCore;
using VNDBUtils;

namespace MqRulesNET
{
    /// <summary>
    /// Resolves field macros (a field name or caption, e.g. email_1) to the field's ID.
    /// </summary>
    public class MqFieldMacroHelper
    {
        private readonly VNProject _project;

        public MqFieldMacroHelper(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The ID (as text) of the project field the macro names, ignoring case; "" when unknown.
        /// PersonID names the ExternalID field.
        /// </summary>
        public string ResolveMacro(string macro)
        {
            string name = (macro ?? "").Trim();
            if (name == "")
            {
                return "";
            }
            if (name.Equals("PersonID", StringComparison.OrdinalIgnoreCase))
            {
                name = UserAccount.DtsFields.ExternalID.Name;
            }
            Field field = _project.Fields.GetField(name, true);
            return field == null ? "" : field.ID.ToString();
        }
    }
}
