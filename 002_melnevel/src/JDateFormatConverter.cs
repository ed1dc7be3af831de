/*
 * Json.NET date converter that writes and reads dates in a caller-supplied format.
 */
using Newtonsoft.Json.Converters;

namespace melnevel
{
    public class JDateFormatConverter : IsoDateTimeConverter
    {
        public JDateFormatConverter(string format)
        {
            DateTimeFormat = format;
        }
    }
}
