using System;
using TormeRa.DocumentDescription;
using Xunit;

namespace TormeRa.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData(@"C:\Books\novel.epub", typeof(DocumentOriginalFile))]
        [InlineData(@"C:\Books\Manual.PDF", typeof(DocumentOriginalFile))]
        [InlineData(@"C:\Downloads\voucher.acsm", typeof(AcsmOriginalFile))]
        [InlineData(@"C:\Books\notes.txt", null)]
        public void CommandLineFileIsABookOrAVoucher(string argument, Type expected)
        {
            OriginalFile originalFile = OriginalFile.CreateOriginalFile(argument, null, false, true);
            Assert.Equal(expected, originalFile?.GetType());
        }
    }
}
