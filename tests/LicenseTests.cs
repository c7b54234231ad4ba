using System;
using Updater;
using Xunit;

namespace CareUp.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void TagsAndModulesAreReadFromTheLicence()
		{
			string lizenz = "<Lizenz><KundeID>7</KundeID>" +
				"<Modul><Name>M</Name><Gueltig_bis>" + DateTime.Today.ToString("yyyy-MM-dd") + "</Gueltig_bis></Modul>" +
				"<Modul><Name>T</Name><Gueltig_bis>2000-01-01</Gueltig_bis></Modul>" +
				"<Modul><Name>A</Name></Modul></Lizenz>";

			Assert.Equal("7", License.GetTagContent(lizenz, "kundeid"));
			Assert.Equal("-", License.GetTagContent(lizenz, "ServerHash", "-"));
			Assert.Equal("M", License.GetModul(lizenz, "M"));
			Assert.Null(License.GetModul(lizenz, "T"));
			Assert.Equal("A", License.GetModul(lizenz, "A"));
			Assert.Null(License.GetModul(lizenz, "X"));
		}

		[Fact]
		public void ActivationQueryCookiesAndAnswer()
		{
			Assert.Equal("https://support.licensing.example/mcLizenzServer/request.aspx?q=ACTIVATE,7,abc,,4341524533", License.GetQuery(7, "abc", null, "CARE3"));
			Assert.Equal("notizen=43617265557020332E31", License.GetCookies(null, "CareUp 3.1"));
			Assert.Null(License.GetCookies("", null));
			Assert.Equal("<KundeID>7</KundeID>", License.GetLizenz("OK,3C4B756E646549443E373C2F4B756E646549443E"));
			Assert.Null(License.GetLizenz("ERROR,3C4B"));
			Assert.Null(License.GetLizenz(null));
		}

		[Fact]
		public void CalcSanityIsPartOfTheMd5OfTheWindows1252Text()
		{
			Assert.Equal("87648C54", License.CalcSanity("Grüße"));
		}
	}
}
