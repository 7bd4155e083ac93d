namespace MqHRITActionExec
{
    /// <summary>
    /// Resolves the macros of action parameters. The import only creates it.
    /// </summary>
    public class MqMacroHelper
    {
        public MqMacroHelper()
        {
        }
    }
}
