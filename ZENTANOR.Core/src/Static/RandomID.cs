/*
 * Returns a five-digit string from 10000 to 99998, since the upper bound of Next is exclusive;
 * values can repeat.
 */
namespace ZENTANOR.Core.Static
{
    public class RandomID
    {
        static public string GetRandomID()
        {
            return System.Random.Shared.Next(10000, 99999).ToString();
        }
    }
}
