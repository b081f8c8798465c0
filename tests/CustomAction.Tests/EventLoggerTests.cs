/*
 * Checks that EventLogger.WriteEntry writes to the DORVETRO log, which Installer points at a
 * temporary folder and clears before each test.
 */
using System.Diagnostics;
using Xunit;

namespace garralor
{
    public class EventLoggerTests
    {
        public EventLoggerTests()
        {
            Installer.Reset();
        }

        [Fact]
        public void WriteEntryLogsToDorvetroUnderPrefixedSource()
        {
            EventLogger.WriteEntry("THXAPOINST", "prefixed", EventLogEntryType.Warning);
            EventLogger.WriteEntry("", "no source", EventLogEntryType.Information);

            EventLogEntry[] entries = Installer.Entries();
            // A source without the DORVETRO prefix gets it added, and an empty source becomes
            // plain "DORVETRO".
            Assert.Contains(entries, e => e.Source == "DORVETROTHXAPOINST" && e.Message == "prefixed" && e.EntryType == EventLogEntryType.Warning);
            Assert.Contains(entries, e => e.Source == "DORVETRO" && e.Message == "no source");
        }

        [Fact]
        public void WriteEntryMovesSourceFromAnotherLog()
        {
            // Registers the source under Application first, so the write must move it to DORVETRO.
            EventLog.CreateEventSource("DORVETROMoved", "Application");

            EventLogger.WriteEntry("DORVETROMoved", "moved", EventLogEntryType.Information);

            Assert.Equal("DORVETRO", EventLog.LogNameFromSourceName("DORVETROMoved", "."));
            Assert.Contains(Installer.Entries(), e => e.Source == "DORVETROMoved" && e.Message == "moved");
        }
    }
}
