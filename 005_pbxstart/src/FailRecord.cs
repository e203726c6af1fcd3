/*
 * Holds four settable values, a device, a date, a file name and a count, with no behavior.
 */
namespace pbxstart
{
    public class FailRecord
    {
        public string Device { get; set; }
        public string Date { get; set; }
        public string Filename { get; set; }
        public int Downcount { get; set; }
    }
}
