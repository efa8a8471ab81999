/*
 * Carries a message and counts for conversion progress events. Percent truncates, so 1 of 3 gives
 * 33, and it is 0 when Total is 0.
 */
namespace Talrenia.Common.Conversion
{
#nullable enable
    public class ProgressEventArgs
    {
        public int Current { get; set; }
        public int Total { get; set; }
        public bool Final { get; set; }
        public string? Message { get; set; }
        public int Percent { get { if (Total == 0) return 0; else return (int)(Current / (double)Total * 100); } }
    }
}
