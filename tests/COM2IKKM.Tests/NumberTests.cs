/*
 * Check money conversion between kopeck amounts on the POS side and decimal strings in the iKKM's
 * JSON. With DividePriceOn100 set, a POS amount of 10050 is sent as 100.5, and 12.50 read back
 * becomes 1250, also under a culture whose decimal separator is a comma. Some tests post a request
 * to IKKMStandIn and set WebApiKEY to 1 before the bridge starts, and the bridge must pick up that
 * earlier activity.
 */
using System.Globalization;
using Xunit;

namespace COM2IKKM.Tests
{
    /// <summary>Sums read from the iKKM's JSON and sums sent to it, whatever the culture.</summary>
    public class NumberTests
    {
        [Fact]
        public void ShiftSumsWithKopecksReadUnderACommaCulture()
        {
            // The default culture is switched to ru-RU, whose decimal separator is a comma, and
            // restored in finally.
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
            try
            {
                using (var ikkm = new IKKMStandIn())
                {
                    // The sale is posted before the bridge starts; reading 12.50 with
                    // DividePriceOn100 must give 1250 in register 193.
                    ikkm.Post("api", new { key = "0", sale = "12.50", cash = "12.50" });
                    using (var bridge = new Bridge(new { WebApiKEY = 1, DividePriceOn100 = true }))
                        Assert.Equal(1250, bridge.Pos.CashRegister(193));
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        [Fact]
        public void CashOutBeforeZTakesWhatTheIKKMHolds()
        {
            using (var ikkm = new IKKMStandIn())
            {
                // 150.5 is deposited before start; with CashOutBeforZ set, the Z command first
                // withdraws exactly that sum.
                ikkm.Post("apideposit", new { key = "0", cash = "150.5" });
                using (var bridge = new Bridge(new { WebApiKEY = 1, CashOutBeforZ = true }))
                {
                    Assert.Equal(0, bridge.Pos.Command(0x41)[1]);
                    Assert.Equal("150.5", (string)Assert.Single(ikkm.Requests("apiwithdraw"))["cash"]);
                }
            }
        }

        [Fact]
        public void SubtotalAndDiscountKeepTheirKopecks()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new { DividePriceOn100 = true }))
            {
                var pos = bridge.Pos;
                pos.OpenCheck(0);
                pos.Line(0x80, 1000, 29, "Спички");
                // Quantity 1000 at price 29 gives a subtotal of 29; adding 1000 at 1000 makes
                // 1029, and a discount of 150 leaves 879, which is sent as 8.79.
                Assert.Equal(29, System.BitConverter.ToInt32(pos.Command(0x89), 3));
                pos.Line(0x80, 1000, 1000, "Хлеб");
                Assert.Equal(0, pos.CloseCheck(1029, aDiscount: 150)[1]);
                Assert.Equal("8.79", (string)Assert.Single(ikkm.Requests("api"))["sale"]);
            }
        }

        [Fact]
        public void CashInWithKopecksReachesTheIKKM()
        {
            using (var ikkm = new IKKMStandIn())
            using (var bridge = new Bridge(new { DividePriceOn100 = true }))
            {
                // 10050 kopecks are sent as 100.5, without the trailing zero.
                Assert.Equal(0, bridge.Pos.Command(0x50, PosLink.Number(10050, 5))[1]);
                Assert.Equal("100.5", (string)Assert.Single(ikkm.Requests("apideposit"))["cash"]);
            }
        }
    }
}
