using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace RalvaTro.Tests
{
    /// <summary>
    /// One test a job, through DocumentWatermark as a caller uses it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void WordFileIsStampedWithThisMachinesText()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx");

            Samples.StampFresh(path, FileTypeEnum.Word);

            XElement record = Samples.History(path, FileTypeEnum.Word).Single();
            Assert.Equal(Dns.GetHostName(), (string)record.Element("Host"));
            Assert.Equal(System.Environment.UserName, (string)record.Element("UserName"));
            string text = Samples.WordText(path);
            Assert.Contains((string)record.Element("MAC"), text);
            Assert.Contains((string)record.Element("IP"), text);
            Assert.Contains((string)record.Element("TS"), text);
        }
    }
}
