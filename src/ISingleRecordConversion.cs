/*
 * Declares a contract for converting one record object into another object.
 */
namespace Talrenia.Common.Conversion
{
    public interface ISingleRecordConversion
    {
        object ConvertRecord(object record);
    }
}
