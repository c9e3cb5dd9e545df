using System.Threading;
using Lanralin;
using Xunit;

namespace Tests
{
    public class RxTests
    {
        // HttpAccess.FindRpcAndParseArgs: url == (rx)@"\?" then rx.Pre is the path, rx.Post the query.
        [Fact]
        public void MatchKeepsGroupsAndTheTextAroundIt()
        {
            Assert.True("/GetData?symbol=TA35" == (rx)@"\?(\w+)=");
            Assert.Equal("/GetData", rx.Pre);
            Assert.Equal("TA35", rx.Post);
            Assert.Equal("symbol", rx.D1);
            Assert.Equal("?symbol=", rx.D0);
            Assert.True("/GetData" != (rx)@"\?");
        }

        [Fact]
        public void RxIMatchesInAnyCase()
        {
            Assert.True("Data Source=c:\\aoc.db;" == (rx_i)"^data source=([^;]+)");
            Assert.Equal("c:\\aoc.db", rx.D1);
            Assert.True("Data Source=x" != (rx)"^data source=");
            Assert.True("LOG.ZIP".I().IsMatch(@"\.zip$"));
        }

        // Lanralin.Utils.bat: every * or ? becomes "$"; AceRTControlBase: "solvelin:12" -> "solvelin_12".
        [Fact]
        public void PlusReplacesEveryMatchMinusOnlyTheFirst()
        {
            Assert.Equal(@"out\$.$", @"out\*.*" + (rx)@"\*|\?" / "$");
            Assert.Equal("a+b-c", "a-b-c" - (rx)"-" / "+");
            Assert.Equal("solvelin_12", "SOLVELIN:12" - (rx_i)@"^(solvelin):(\d+)$" / "solvelin_$2");
        }

        // LanralinDealerHelper.CreateProxy: proxyUrl.Match(...) then RE.D1, RE.D2.
        [Fact]
        public void StringMatchSetsTheGroupsReadAsRE()
        {
            Assert.True("proxy:8080".Match(@"^(.*?):(\d+)$"));
            Assert.Equal("proxy", RE.D1);
            Assert.Equal("8080", rx.D2);
        }

        // BSCalcProvider: SafeMatch gives the caller its own groups and leaves rx's alone.
        [Fact]
        public void SafeMatchKeepsItsGroupsToItself()
        {
            Assert.True("x=1" == (rx)@"=(\d)");
            var m = "+2.5%".SafeMatch(@"^([\+-]?)([\d\.]+)(%?)$");
            Assert.True(m.Success);
            Assert.Equal("+", m.D1);
            Assert.Equal("2.5", m.D2);
            Assert.Equal("%", m.D3);
            Assert.Equal("1", rx.D1);
        }

        // The core server matches on many threads: each reads the groups of its own last match.
        [Fact]
        public void GroupsBelongToTheThreadThatMatched()
        {
            Assert.True("a=1" == (rx)@"=(\d)");
            var other = new Thread(() => { bool ok = "b=2" == (rx)@"=(\d)"; });
            other.Start();
            other.Join();
            Assert.Equal("1", rx.D1);
        }
    }
}
