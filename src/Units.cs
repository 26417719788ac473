/*
 * Formats numbers for composite formatting: the "byte" specifier gives binary-unit sizes, "time"
 * gives a seconds count as a clock-style duration, and any other specifier falls back to the
 * argument's ToString.
 */
using System;

namespace Alledor
{
    class Units : IFormatProvider, ICustomFormatter
    {
        const long KILO = 1024;
        const long MEGA = 1048576;
        const long GIGA = 1073741824;
        const long TERA = 1099511627776;

        public static readonly Units Default = new Units();
        
        private Units()
        {
        }

        /// <summary>
        /// Returning itself for ICustomFormatter makes string.Format with Default route every item
        /// through Format.
        /// </summary>
        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            switch (format)
            {
                case "byte":
                {
                    long value = Convert.ToInt64(arg);
                    // Units are powers of 1024, largest first; 1536 gives "1.50 KiB", while 1
                    // gives "1 byte" and 0 gives "0 bytes".
                    if (TERA <= value)
                        return $"{value / (double)TERA:.00} TiB";
                    if (GIGA <= value)
                        return $"{value / (double)GIGA:.00} GiB";
                    if (MEGA <= value)
                        return $"{value / (double)MEGA:.00} MiB";
                    if (KILO <= value)
                        return $"{value / (double)KILO:.00} KiB";

                    string unit = (1 == value) ? "byte" : "bytes";
                    return $"{value} {unit}";
                }

                case "time":
                {
                    var span = TimeSpan.FromSeconds(Convert.ToDouble(arg));
                    // 90061 seconds gives the pluralized day text for 1 followed by " 1:01:01";
                    // under a day, 3725 gives "1:02:05" and 65 gives "1:05".
                    if (0 < span.Days)
                    {
                        string days = string.Format(PluralForms.Default, Properties.Resources.days, span.Days);
                        string time = span.ToString(@"\ h\:mm\:ss");
                        return days + time;
                    }
                    if (0 < span.Hours)
                        return span.ToString(@"h\:mm\:ss");

                    return span.ToString(@"m\:ss");
                }

                default:
                    return arg.ToString();
            }
        }
    }
}
