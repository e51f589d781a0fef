/*
 * Converts dates between the Persian calendar and Gregorian DateTime values using PersianCalendar.
 * ParsParams splits Persian date strings into the day, month and year fields, and the combined
 * methods read those fields straight after. The fields keep the last parsed date between calls.
 * Persian results are built as year/month/day text with no zero padding.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.PersianDate
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3FD286AA-5E17-4845-94CF-13977ACD0B9F")]

    public class PersianDateConverter:IPersianDateConverter
    {
        readonly PersianCalendar _persianCalendar;
        private int _day;
        private int _month;
        private int _year;
        public PersianDateConverter()
        {
            _persianCalendar = new PersianCalendar();
        }


        public string GetGeorgianDateStringCombined(string persianDate, string resultFormat = "yyyy/MM/dd")
        {
            ParsParams(persianDate);
            // Split(' ')[0] keeps only the text before the first space, which drops a time part if
            // resultFormat adds one. For example, "1402/1/5" gives "2023/03/25" with the default
            // format, and the current culture's date separator replaces each '/'.
            return _persianCalendar.ToDateTime(_year, _month, _day, 0, 0, 0, 0).ToString(resultFormat).Split(' ')[0];
        }
       
        public string GetGeorgianDateStringSeprated(int year, int month, int day, string resultFormat = "yyyy/MM/dd")
        {
            return _persianCalendar.ToDateTime(year, month, day, 0, 0, 0, 0).ToString(resultFormat).Split(' ')[0];
        }

        public DateTime GetGeorgianDateCombined(string persianDate)
        {
            ParsParams(persianDate);
            return _persianCalendar.ToDateTime(_year, _month, _day, 0, 0, 0, 0);
        }
        
        public DateTime GetGeorgianDateSeprated(int year, int month, int day)
        {
            return _persianCalendar.ToDateTime(year, month, day, 0, 0, 0, 0);
        }
        public string GetPersianDateStringCombined(string georgianDate, string inputFormat = "dd/MM/yyyy")
        {
            // ParseExact throws FormatException when the text does not match inputFormat. The
            // default format expects the day first, as in "25/03/2023".
            var g = DateTime.ParseExact(georgianDate, inputFormat, CultureInfo.InvariantCulture);

            var pYear = _persianCalendar.GetYear(g);
            var pMonth = _persianCalendar.GetMonth(g);
            var pDay = _persianCalendar.GetDayOfMonth(g);
            // A Gregorian 2023-03-25 becomes "1402/1/5", because the ints are joined without
            // padding.
            return pYear + "/" + pMonth + "/" + pDay;
        }
        
        public string GetPersianDateStringSeprated(int year, int month, int day)
        {
            // Throws ArgumentOutOfRangeException if the values are not a valid Gregorian date.
            var g = new DateTime(year, month, day);

            var pYear = _persianCalendar.GetYear(g);
            var pMonth = _persianCalendar.GetMonth(g);
            var pDay = _persianCalendar.GetDayOfMonth(g);
            return pYear + "/" + pMonth + "/" + pDay;
        }
       
        public string GetPersianDateStringDateType(DateTime georgianDate)
        {
            var pYear = _persianCalendar.GetYear(georgianDate);
            var pMonth = _persianCalendar.GetMonth(georgianDate);
            var pDay = _persianCalendar.GetDayOfMonth(georgianDate);
            return pYear + "/" + pMonth + "/" + pDay;
        }


        /// <summary>
        /// Expects year/month/day order. Fewer than three parts throws IndexOutOfRangeException,
        /// parts that are not numbers throw FormatException, and any extra parts are ignored.
        /// </summary>
        private void ParsParams(string persianDate)
        {
            _day = int.Parse(persianDate.Split('/')[2]);
            _month = int.Parse(persianDate.Split('/')[1]);
            _year = int.Parse(persianDate.Split('/')[0]);
        }
    }

}
