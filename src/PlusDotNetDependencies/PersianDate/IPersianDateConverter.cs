/*
 * COM-visible date conversion with fixed dispatch IDs. "Combined" members take one date string,
 * and "Seprated" members take year, month and day as integers. String results default to the
 * "yyyy/MM/dd" format.
 */
using System;
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.PersianDate
{
    [ComVisible(true)]
    [GuidAttribute("23AC7E0A-D876-437D-8BAD-98D07D4B2F3A")]
    public interface IPersianDateConverter
    {
        [DispId(1)]
        string GetGeorgianDateStringCombined(string persianDate, string resultFormat = "yyyy/MM/dd");

        [DispId(2)]
        string GetGeorgianDateStringSeprated(int year, int month, int day, string resultFormat = "yyyy/MM/dd");

        [DispId(3)]
        DateTime GetGeorgianDateCombined(string persianDate);

        [DispId(4)]
        DateTime GetGeorgianDateSeprated(int year, int month, int day);

        /// <summary>
        /// The input string is read with inputFormat, which defaults to "dd/MM/yyyy".
        /// </summary>
        [DispId(5)]
        string GetPersianDateStringCombined(string georgianDate, string inputFormat = "dd/MM/yyyy");

        [DispId(6)]
        string GetPersianDateStringSeprated(int year, int month, int day);

        [DispId(7)]
        string GetPersianDateStringDateType(DateTime georgianDate);
    }
}
