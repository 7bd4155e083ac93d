/*
 * Declares an empty public class whose only member is a parameterless constructor.
 */
namespace RecordImporter
{
  public class SCCMSoftwareInstallation
  {
    public SCCMSoftwareInstallation()
    { 
    }
  }
}
