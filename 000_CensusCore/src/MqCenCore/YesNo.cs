/*
 * Gives the values No as 0 and Yes as 1; YES is a second name for 1.
 */
namespace MqCenCore
{
    public class YesNo
    {
        public enum Values
        {
            No = 0,
            Yes = 1,
            YES = 1
        }
    }
}
