/*
 * Declares one method, SlowCount, that returns an integer count.
 */
namespace Talrenia.Common.Conversion
{
    public interface ISlowCount
    {
        int SlowCount();
    }
}
