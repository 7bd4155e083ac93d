/*
 * Names the two directions a sort can take: Ascending or Descending.
 */
namespace VNDBUtils
{
    public enum OrderDirection
    {
        Ascending,
        Descending
    }
}
