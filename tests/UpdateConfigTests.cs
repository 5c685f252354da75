/*
 * UpdateConfig: settings saved to AutoUpdate.xml and loaded back, LastChecked stamped only by
 * Save(), and the ignore-attempts count of a critical update.
 */
using System;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    /// <summary>
    /// Tests that UpdateConfig writes its settings to AutoUpdate.xml and reads them back, and how
    /// its ignore-attempts counter moves. Settings rewrites the file for each test and puts it back
    /// afterwards. Each new UpdateConfig reads the file, so a fresh instance shows only what was
    /// saved.
    /// </summary>
    [Collection("Program folder")]
    public class UpdateConfigTests
    {
        [Fact]
        public void SavedSettingsAreLoadedBack()
        {
            using (Settings settings = new Settings())
            {
                UpdateConfig config = settings.Load("productName", "savetest");
                DateTime checkedAt = new DateTime(2020, 1, 2, 3, 4, 5);
                config.Version = "2.3.4.5";
                config.IgnoreVersion = "2.4.0.0";
                config.IgnoreAttemptsRemaining = 3;
                config.LastChecked = checkedAt;
                config.LastUpdated = new DateTime(2021, 6, 7, 8, 9, 10);
                // Set at run time only, so it is expected back empty.
                config.SerialNo = "RUNTIME";
                // Save(false) keeps the LastChecked assigned above, which the reload confirms.
                config.Save(false);

                UpdateConfig loaded = new UpdateConfig();
                Assert.Equal("savetest", loaded.ProductName);
                Assert.Equal("2.3.4.5", loaded.Version);
                Assert.Equal("2.4.0.0", loaded.IgnoreVersion);
                Assert.Equal(3, loaded.IgnoreAttemptsRemaining);
                Assert.Equal(checkedAt, loaded.LastChecked);
                Assert.Equal(new DateTime(2021, 6, 7, 8, 9, 10), loaded.LastUpdated);
                Assert.Equal("", loaded.SerialNo);

                // The parameterless Save stamps LastChecked with the current time. The check
                // accepts any time from one second before the save until now.
                DateTime before = DateTime.Now.AddSeconds(-1);
                loaded.Save();
                Assert.InRange(new UpdateConfig().LastChecked, before, DateTime.Now);
            }
        }

        [Fact]
        public void IgnoreAttemptsCountDownToExpiredAndReset()
        {
            using (Settings settings = new Settings())
            {
                // A count of 2 means attempts are set and not yet expired.
                UpdateConfig config = settings.Load("ignoreAttemptsRemaining", "2");
                Assert.True(config.IgnoreAttemptsSet);
                Assert.False(config.IgnoreAttemptsExpired);
                config.IgnoreAttemptsDecrement();
                Assert.Equal(1, config.IgnoreAttemptsRemaining);
                config.IgnoreAttemptsDecrement();
                // The third decrement leaves the count at 0 rather than going below, and 0 counts
                // as expired.
                config.IgnoreAttemptsDecrement();
                Assert.Equal(0, config.IgnoreAttemptsRemaining);
                Assert.True(config.IgnoreAttemptsExpired);

                // After a reset, the count is negative, so it reads as not set. A further
                // decrement neither makes it set nor expired.
                config.IgnoreAttemptsReset();
                config.IgnoreAttemptsDecrement();
                Assert.False(config.IgnoreAttemptsSet);
                Assert.False(config.IgnoreAttemptsExpired);
                Assert.True(config.IgnoreAttemptsRemaining < 0);
            }
        }
    }
}
