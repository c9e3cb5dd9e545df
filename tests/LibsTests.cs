/*
 * Tests library parts against hand-worked results: BondMath on a two-year bond, the server's
 * Security challenging and finding dealer tokens, CoreToken's text form and signature check, and
 * the TypeConverters that carry SpreadFuncRequest and MultiHistDataRequest in queries. Sha1 in
 * SecurityTests makes the hex digest with which both token tests sign their text. Signed tokens
 * end with "!", the hash, and the 24-character salt.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Lanralin.Core;
using Lanralin.FinMath.Bond;
using LorroRix;
using Xunit;

namespace Tests
{
    public class BondMathTests
    {
        // 5% yearly coupon, 100% redeemed on 11/01/2027, priced on 10/01/2025 (T+1 = 11/01/2025, one
        // ex-day, so this year's coupon is gone): the flow is 5 in one year and 105 in two.
        // At 7%: price = 5 / 1.07 + 105 / 1.07^2 = 4.672897 + 91.711067 = 96.383964;
        // duration = (1 * 4.672897 + 2 * 91.711067) / 96.383964 = 1.951517.
        static BondMath TwoYearBond(TaxMode tax)
        {
            // A nominal bond with a par value of 100, all of which is repaid in the final year.
            var rec = new BondRec { Code = 1, LinkAsset = "nominal", Principal_PercentFinalYear = 100, ParValue = 100 };
            rec.SetSimpleBond(5.0, 1, new DateTime(2027, 1, 11), new DateTime(2020, 1, 11), new DateTime(2021, 1, 11));
            rec.SetXDate(BondRec.BondXDateKind.Days, 1, true);
            var bm = new BondMath();
            bm.init_calc(new DateTime(2025, 1, 10), new InflationSet(), new BizDaysDictionary());
            bm.SetBond(rec);
            // The tax mode is set after SetBond, and calc_flow checks it.
            bm.TaxMode = tax;
            return bm;
        }

        [Fact]
        public void YieldAndDurationMatchHandWorkedFigures()
        {
            var bm = TwoYearBond(TaxMode.Gross);
            // When the flow fails, its error text becomes the assertion message.
            Assert.True(bm.calc_flow(), bm.get_last_err);
            // The yield comes back in percent: 7.0 for the 7% in the worked figures above.
            double yield = bm.calc_yield(96.383964, true);
            Assert.Equal(7.0, yield, 4);
            // Given the yield and the price, calc_derivative gives the duration of 1.951517 worked
            // out above.
            Assert.Equal(1.951517, bm.calc_derivative(yield, 96.383964, true), 5);
        }

        [Fact]
        public void FlowIsRefusedWithoutTaxMode()
        {
            var bm = TwoYearBond(TaxMode.None);
            Assert.False(bm.calc_flow());
            // The refusal is read from CalcFlowError, not from get_last_err.
            Assert.Contains("invalid tax mode", bm.CalcFlowError);
        }
    }

    public class SecurityTests
    {
        /// <summary>
        /// The salt is the 24 characters that end each signed token.
        /// </summary>
        const string Secret = "s3cr3t", Salt = "abcdefghijklmnopqrstuvwx";

        // The core server's Security, for dealer "dealer1" and service "core"; requests come from
        // this machine.
        static Security Server()
        {
            return new Security("core", "core1", "dealer1", "core", secret: Secret, redirectMap: "", fGetClientIp: () => "127.0.0.1");
        }

        // A dealer's token: dealer!user!software!version!services!machine!expiry, then the hex SHA1 of
        // that text + secret + salt, then the 24-character salt.
        static string DealerToken(string user, DateTime expires)
        {
            // The "o" format writes the expiry in round-trip form.
            string text = "dealer1!" + user + "!ace!7.1!core!ip=127.0.0.1,pc1!" + expires.ToString("o");
            return text + "!" + Sha1(text + Secret + Salt) + Salt;
        }

        internal static string Sha1(string s)
        {
            // BitConverter writes the bytes as upper-case hex pairs joined by hyphens, such as
            // "AB-CD"; removing the hyphens leaves the 40-character SHA1 digest.
            return BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        [Fact]
        public void SignedTokenOpensASessionFoundByItsHash()
        {
            var security = Server();
            // The expiry is an hour after now, in local time, so the token is still valid when it
            // is challenged.
            string tokenString = DealerToken("user1", DateTime.Now.AddHours(1));
            string error;
            Token token = security.ChallengeToken(tokenString, out error);
            Assert.Null(error);
            Assert.Equal("user1", token.UserId);
            // the client sends the token's hash as its session id
            Assert.Same(token, security.GetToken(Security.CalcTokenHash(tokenString).ToString(), out error));
        }

        [Fact]
        public void ChangedOrExpiredTokenIsRefused()
        {
            var security = Server();
            string error;
            // "user1" appears once in the token, since "dealer1" does not contain it; changing it
            // to "admin" alters the text but keeps the old hash, so the signature fails.
            Assert.Null(security.ChallengeToken(DealerToken("user1", DateTime.Now.AddHours(1)).Replace("user1", "admin"), out error));
            Assert.Equal("bad signature", error);
            // The signature here is correct; only the expiry, an hour ago, is wrong, and it gets
            // its own error.
            Assert.Null(security.ChallengeToken(DealerToken("user1", DateTime.Now.AddHours(-1)), out error));
            Assert.Equal("expired", error);
        }
    }

    public class CoreTokenTests
    {
        [Fact]
        public void ToStringAndTryParseRoundTrip()
        {
            var expires = new DateTime(2030, 1, 2, 3, 4, 5);
            string s = new CoreToken("internal", "user1", "net.tcp://localhost:4070", "ace", "7.1", "pc1", expires).ToString(false);
            CoreToken token;
            Assert.True(CoreToken.TryParse(s, out token, true, false));
            Assert.Equal(new[] { "internal", "user1", "net.tcp://localhost:4070", "ace", "7.1", "pc1" },
                new[] { token.ServerId, token.UserId, token.CoreId, token.Software, token.Version, token.Machine });
            Assert.Equal(expires, token.ExpiresAt);
            // Parsing succeeds, but the unsigned text is not Valid.
            Assert.False(token.Valid);
        }

        [Fact]
        public void ValidationAcceptsOnlyTheSignedToken()
        {
            // the code after the last '!' is SHA1(token text + salt) in hex, then the 24-character salt
            string text = "dealer1!user1!ace:xl!7.1!core1!pc1!2030-01-02 03:04:05", salt = "abcdefghijklmnopqrstuvwx";
            // Unlike the dealer tokens of SecurityTests, this hash holds no secret, only the text
            // and the salt.
            string code = SecurityTests.Sha1(text + salt) + salt;
            CoreToken token;
            Assert.True(CoreToken.TryParse(text + "!" + code, out token, true, true));
            Assert.True(token.Valid);
            Assert.Equal("ace", token.Software);
            // Changing the text keeps the old code, so the check fails.
            Assert.False(CoreToken.TryParse(text.Replace("user1", "admin") + "!" + code, out token, true, true));
            // "0000" holds neither a hash nor a salt.
            Assert.False(CoreToken.TryParse(text + "!0000", out token, true, true));
        }
    }

    public class SpreadFuncRequestJsonTests
    {
        // The rtdlistex query carries the request as JSON through its TypeConverter (WCF's query
        // string converter and the HTTP clients call it): only the data members travel.
        [Fact]
        public void TravelsAsJsonOfItsDataMembers()
        {
            // TypeDescriptor returns the converter registered for the type, which the queries also
            // use.
            var converter = TypeDescriptor.GetConverter(typeof(SpreadFuncRequest));
            var request = new SpreadFuncRequest { Functions = new[] { new SpreadFuncInfo("AceRate", new[] { "tase:1", "last" }, "A1") } };
            // Value is set but is missing from the expected JSON, so it does not travel.
            request.Functions[0].Value = 5.0;
            string json = converter.ConvertToString(request);
            Assert.Equal("{\"Functions\":[{\"FuncName\":\"AceRate\",\"Args\":[\"tase:1\",\"last\"],\"CellContext\":\"A1\"}]}", json);
            var back = (SpreadFuncRequest)converter.ConvertFromString(json);
            // The item read back must equal the one sent, although Value was not sent.
            Assert.Equal(request.Functions[0], back.Functions[0]);
        }
    }

    public class MultiHistDataRequestTests
    {
        // The multigethistdata query carries the requests as text through their TypeConverter, dates and times
        // written "dd-MM-yy HH:mm:ss".
        [Fact]
        public void TravelsAsTextWithItsDatesAndTimes()
        {
            var converter = TypeDescriptor.GetConverter(typeof(MultiHistDataRequest));
            // With the "dd-MM-yy HH:mm:ss" form, StartDt is written "01-12-26 10:00:00"; both
            // times have whole seconds, so they come back unchanged.
            var request = new HistDataRequest { ID = "1", Seccode = "143", DataKind = "RealTime", Cycle = "DAY", TradeStage = "Normal",
                StartDt = new DateTime(2026, 12, 1, 10, 0, 0), EndDt = new DateTime(2026, 12, 10, 18, 30, 0) };
            string text = converter.ConvertToString(new MultiHistDataRequest(new System.Collections.Generic.List<HistDataRequest> { request }));
            var back = ((MultiHistDataRequest)converter.ConvertFromString(text)).Requests[0];
            Assert.Equal("143", back.Seccode);
            Assert.Equal(request.StartDt, back.StartDt);
            Assert.Equal(request.EndDt, back.EndDt);
        }
    }
}
