/*
 * Checks that the log path ends in EvmeRen, logs and today's date as yyyy-MM-dd with a .log
 * extension.
 */
using System;
using System.IO;
using EvmeRen.Models;
using Xunit;

namespace EvmeRen.Tests
{
    public class CoreModelTests
    {
        [Fact]
        public void LogFilePathIsTodaysFileOfTheMainTarget()
        {
            var path = new CoreModel().GetLogFilePath();

            Assert.EndsWith(Path.Combine("EvmeRen", "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log"), path);
        }
    }
}
