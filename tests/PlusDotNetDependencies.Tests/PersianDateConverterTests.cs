using System;
using PlusDotNetDependencies.PersianDate;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class PersianDateConverterTests
    {
        [Fact]
        public void TheSevenCallsConvertNowruz1400BothWays()
        {
            var converter = new PersianDateConverter();
            var nowruz = new DateTime(2021, 3, 21);

            Assert.Equal("2021/03/21", converter.GetGeorgianDateStringCombined("1400/1/1"));
            Assert.Equal("21-03-2021", converter.GetGeorgianDateStringSeprated(1400, 1, 1, "dd-MM-yyyy"));
            Assert.Equal(nowruz, converter.GetGeorgianDateCombined("1400/01/01"));
            Assert.Equal(nowruz, converter.GetGeorgianDateSeprated(1400, 1, 1));
            Assert.Equal("1400/1/1", converter.GetPersianDateStringCombined("21/03/2021"));
            Assert.Equal("1400/1/1", converter.GetPersianDateStringSeprated(2021, 3, 21));
            Assert.Equal("1399/12/30", converter.GetPersianDateStringDateType(nowruz.AddDays(-1)));
        }
    }
}
