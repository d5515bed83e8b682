/*
 * Exercises the helper rules directly, without opening any document. It covers the file-type bit
 * test, the size limit, how the history XML grows and is trimmed, how the newest records are
 * compared and refreshed, how a stored record is judged to come from this or another machine, and
 * how the visible text is built and shortened. Record builds a one-record history from the fixed
 * host, user, MAC and IP constants, and Stamps pulls the TS values out in stored order. Tests that
 * depend on display or check masks install them through Samples.Configure first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace RalvaTro.Tests
{
    /// <summary>
    /// The rules the stamp and the check rest on: file types and sizes, the stored history, the
    /// same-machine check and the text layout.
    /// </summary>
    public class RuleTests
    {
        const string Host = "HOST1";
        const string User = "user1";
        const string Mac = "AABBCCDDEEFF";
        const string Ip = "10.0.0.1";

        /// <summary>
        /// Appending to "" starts a new history; the last two arguments are the record cap (10
        /// here) and the custom text.
        /// </summary>
        static string Record(string ts, string custom = "") =>
            WatermarkHelper.AppendNodeInXMLList("", Mac, Ip, ts, Host, User, 10, custom);

        static string[] Stamps(string xml) =>
            XDocument.Parse(xml).Root.Elements("WaterMark").Select(r => (string)r.Element("TS")).ToArray();

        /// <summary>
        /// 0x07 allows Excel but not PDF, and type 9 is refused even under 0x0F.
        /// </summary>
        [Theory]
        [InlineData(0x07u, FileTypeEnum.Excel, true)]
        [InlineData(0x07u, FileTypeEnum.PDF, false)]
        [InlineData(0x0Fu, (FileTypeEnum)9, false)]
        public void FileTypeFlagsAllowATypeByItsBit(uint flags, FileTypeEnum fileType, bool allowed)
        {
            Assert.Equal(allowed, new DocumentWatermark().IsFileTypeAllowed(flags, fileType));
        }

        /// <summary>
        /// The limit is in kilobytes: 100 allows 102400 bytes (100 * 1024) but not 102401, and a
        /// size of 0 is refused.
        /// </summary>
        [Theory]
        [InlineData(102400L, true)]
        [InlineData(102401L, false)]
        [InlineData(0L, false)]
        public void FileSizeIsAllowedUpToTheLimitInKilobytes(long size, bool allowed)
        {
            Assert.Equal(allowed, WatermarkHelper.IsFileSizeAllowed(size, 100));
        }

        /// <summary>
        /// The cap applies on append: with a cap of 2, adding t3 to t1, t2 drops t1, giving t2, t3.
        /// </summary>
        [Fact]
        public void AppendKeepsTheNewestRecordsUpToTheHistoryCount()
        {
            string xml = Record("t1");
            Assert.Equal(new[] { Mac, Ip, Host, User }, new[] { "MAC", "IP", "Host", "UserName" }
                .Select(name => (string)XDocument.Parse(xml).Root.Element("WaterMark").Element(name)));

            xml = WatermarkHelper.AppendNodeInXMLList(xml, Mac, Ip, "t2", Host, User, 2, "");
            Assert.Equal(new[] { "t1", "t2" }, Stamps(xml));

            xml = WatermarkHelper.AppendNodeInXMLList(xml, Mac, Ip, "t3", Host, User, 2, "");
            Assert.Equal(new[] { "t2", "t3" }, Stamps(xml));
        }

        /// <summary>
        /// The second argument is how many newest records to compare. With 1, only the newest
        /// (custom text B) is seen, so A fails; with 2, A matches the older record; with 0 the
        /// answer is false. The time stamp t9 matches neither record, so stamps are not compared.
        /// </summary>
        [Fact]
        public void CheckLastRecordComparesOnlyTheNewestRecords()
        {
            Samples.Configure(a => Samples.SetCustomText(a, "B"));
            string xml = WatermarkHelper.AppendNodeInXMLList(Record("t1", "A"), Mac, Ip, "t2", Host, User, 10, "B");

            Assert.True(WatermarkHelper.CheckLastRecord(xml, 1, Host, User, Mac, Ip, "t9", "B"));
            Assert.False(WatermarkHelper.CheckLastRecord(xml, 1, Host, User, Mac, Ip, "t9", "A"));
            Assert.True(WatermarkHelper.CheckLastRecord(xml, 2, Host, User, Mac, Ip, "t9", "A"));
            Assert.False(WatermarkHelper.CheckLastRecord(xml, 0, Host, User, Mac, Ip, "t9", "B"));
        }

        /// <summary>
        /// Only the newest TS changes (t2 to t9), and an empty history comes back empty.
        /// </summary>
        [Fact]
        public void UpdateLastRecordRewritesOnlyTheNewestTimeStamp()
        {
            string xml = WatermarkHelper.AppendNodeInXMLList(Record("t1"), Mac, Ip, "t2", Host, User, 10, "");

            Assert.Equal(new[] { "t1", "t9" }, Stamps(WatermarkHelper.UpdateLastRecord(xml, "t9")));
            Assert.Equal("", WatermarkHelper.UpdateLastRecord("", "t9"));
        }

        /// <summary>
        /// MAC, host and user (when checked) decide another machine before the IP, whose
        /// mismatch alone still answers the same machine.
        /// </summary>
        [Theory]
        [InlineData("OTHER", Host, User, "10.9.9.9", 0x16u, ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC)]
        [InlineData(Mac, "OTHER", User, Ip, 0x16u, ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC)]
        [InlineData(Mac, Host, "other", Ip, 0x16u, ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC)]
        [InlineData(Mac, Host, "other", Ip, 0x17u, ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC)]
        [InlineData(Mac, Host, User, "10.9.9.9", 0x16u, ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC)]
        public void IsWatermarkedChecksMacHostAndUserBeforeTheIp(string mac, string host, string user, string ip, uint checkFlags, ErrorCodeEnum expected)
        {
            // Check mask 0x16 leaves the user out, so a different user alone still counts as the
            // same machine; 0x17 adds the low bit, and the same case becomes DIFF_MAC.
            Samples.Configure(a => a.SetWatermarkCheckFlags(checkFlags));
            ErrorCodeEnum answer = ErrorCodeEnum.ERROR_QHWM_SUCCESS;

            // IsWatermarked returns true for the stored record and reports the machine match
            // through the ref answer.
            Assert.True(WatermarkHelper.IsWatermarked(Record("t1"), host, mac, user, ip, ref answer));
            Assert.Equal(expected, answer);
        }

        [Fact]
        public void HistoryTextIsOldestFirstAndWrappedOnWords()
        {
            // With a line of 8 and only the time-stamp and IP bits, each field goes on its own
            // line. The list is passed newest first, yet the text shows t1 before t2, and the
            // record without a CustomWMString key is still read.
            Samples.Configure(a =>
            {
                a.SetWaterMarkBreakLineMaxSize(8);
                a.SetWaterMarkDisplayTextFlags(IDocumentWatermark.WATERMARK_FLAG_TIME_STAMP | IDocumentWatermark.WATERMARK_FLAG_IP_ADDRESS);
            });
            var newestFirst = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { ["TS"] = "t2", ["IP"] = "10.0.0.2", ["CustomWMString"] = "" },
                // A record stored without the custom-text key.
                new Dictionary<string, string> { ["TS"] = "t1", ["IP"] = "10.0.0.1" },
            };

            Assert.Equal("t1\n10.0.0.1\nt2\n10.0.0.2", new WatermarkContent().GetWatermarkString(FileTypeEnum.Word, newestFirst));
        }

        [Theory]
        [InlineData(0x11u, "LAPTOP", "jdoe", "LAPTOP jdoe")]
        [InlineData(0x11u, "ENGINEERING-LAPTOP", "jdoe", "ENGINEER...  jdoe")]
        [InlineData(0x11u, "ENGINEERING-LAPTOP", "jonathan.doe.admin", "ENGINEER...  jonathan... ")]
        [InlineData(0x01u, "LAPTOP", "jonathan.doe.admin", "jonathan... ")]
        [InlineData(0x11u, "LAPTOP", "", "")]
        public void NamesAreTruncatedToFitTheLine(uint displayFlags, string host, string user, string expected)
        {
            // With a line of 20 and a cut of 8, "LAPTOP jdoe" (11 characters) fits whole. The
            // 18-character host becomes "ENGINEER..." with two spaces before the user, and a long
            // user is cut too, followed by a space. Mask 0x01 shows only the user part, and an
            // empty user gives an empty string even when the host is set.
            Samples.Configure(a =>
            {
                a.SetWaterMarkBreakLineMaxSize(20);
                a.SetWaterMarkFieldTruncateValue(8);
                a.SetWaterMarkDisplayTextFlags(displayFlags);
            });

            Assert.Equal(expected, new WatermarkContent().GetUserNameAndHostNameStringAsPerConfig(user, host));
        }
    }
}
