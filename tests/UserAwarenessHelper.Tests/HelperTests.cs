/*
 * These tests run the helper's static sensing entry, HelperSensing, and its HelperSensingCallback
 * singleton against an in-memory service double that queues every event and error it is handed.
 * Each test points LYNC_STATE_FILE at its own temp file, so the VOIP provider reports whatever
 * call state the test writes there, or an error while the file is absent. The constructor starts
 * sensing before swapping in the double, and Dispose stops daemonSensing and deletes the file.
 * Reports come from a background polling thread, so assertions first wait through WaitFor.
 */
using ContextService.WcfService;
using com.intel.context.providers.voip;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace UserAwarenessHelper.Tests
{
    // The helper's state is static: these tests run one after another in this one class.
    public class HelperTests : IDisposable
    {
        private const string VoipUrn = "urn:x-intel:context:type:device:voip";
        /// <summary>
        /// The file is only created when a test writes it, so a test that writes nothing leaves the
        /// provider with no state to read.
        /// </summary>
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lync");
        private readonly ServiceDouble service = new ServiceDouble();
        private readonly HelperSensingCallback callback = HelperSensingCallback.GetInstance();

        public HelperTests()
        {
            // Set before any provider starts; the stub provider reads this variable on each poll.
            Environment.SetEnvironmentVariable("LYNC_STATE_FILE", stateFile);
            HelperSensing.ConnectToServerAndStartSensing();
            // Assigned after ConnectToServerAndStartSensing, so reports from then on land in the
            // double's queues.
            HelperSensing.ServiceConnectionHandle = service;
        }

        public void Dispose()
        {
            HelperSensing.daemonSensing.Stop();
            File.Delete(stateFile);
        }

        [Fact]
        public void StartedVoipProviderForwardsEachCallStateToTheService()
        {
            // Written before starting, so the first poll already sees a valid state: exactly two
            // whitespace-separated enum names.
            File.WriteAllText(stateFile, "InProgress Connected");
            callback.StartProvider(VoipUrn, null);

            // Items arrive as JSON strings whose enum fields hold numbers, hence the int
            // comparisons.
            var item = JObject.Parse((string)WaitFor(service.Events, 1).Single());
            Assert.Equal((int)CallStatus.InProgress, (int)item["VOIPCallStatus"]);
            Assert.Equal((int)LyncStatus.Connected, (int)item["LyncStatus"]);

            // The provider reports only when the trimmed text differs from the last text it saw,
            // so this change yields exactly one more event.
            File.WriteAllText(stateFile, "NotInProgress Connected");
            item = JObject.Parse((string)WaitFor(service.Events, 2).Last());
            Assert.Equal((int)CallStatus.NotInProgress, (int)item["VOIPCallStatus"]);
        }

        [Fact]
        public void StoppedVoipProviderForwardsNothing()
        {
            File.WriteAllText(stateFile, "InProgress Connected");
            callback.StartProvider(VoipUrn, null);
            WaitFor(service.Events, 1);

            callback.StopProvider(VoipUrn);
            File.WriteAllText(stateFile, "NotInProgress Disconnected");

            // One second covers five 200 ms polls, enough for the change to be reported had the
            // provider kept running.
            Thread.Sleep(1000);
            Assert.Single(service.Events);
        }

        [Fact]
        public void VoipProviderThatCannotStartIsReportedAndStopped()
        {
            // No file exists yet, so the first poll raises NO_HANDLER_FOUND and the provider ends
            // its loop.
            callback.StartProvider(VoipUrn, null);

            // The error state must end with a comma and the URN, after a non-empty prefix.
            Assert.Matches("^.+," + VoipUrn + "$", (string)WaitFor(service.Errors, 1).Single());
            // Writing a valid state afterwards shows the failed provider does not come back.
            File.WriteAllText(stateFile, "InProgress Connected");
            Thread.Sleep(1000);
            Assert.Empty(service.Events);
            Assert.Single(service.Errors);
        }

        [Fact]
        public void UnknownUrnStopsSensing()
        {
            File.WriteAllText(stateFile, "InProgress Connected");

            // The stub maps every identifier except the VOIP one to null; the test expects the
            // helper then to stop sensing, so the VOIP start below produces no event despite a
            // valid state on file.
            callback.StartProvider("urn:x-intel:context:type:device:unknown", null);
            callback.StartProvider(VoipUrn, null);

            Thread.Sleep(1000);
            Assert.Empty(service.Events);
        }

        [Fact]
        public void LoggerSetsLevelsWritesJsonLinesAndMovesItsFile()
        {
            var logger = new ContextService.Logger("HelperTests");
            var root = ((Hierarchy)LogManager.GetRepository()).Root;
            // Level names match case-insensitively, and unknown names such as production or
            // verbose fall back to Info.
            foreach (var (setting, level) in new[] { ("DEBUG", Level.Debug), ("production", Level.Info), ("info", Level.Info), ("Error", Level.Error), ("verbose", Level.Info) })
            {
                logger.ConfigLoggingLevel(setting);
                Assert.Equal(level, root.Level);
            }
            // Calling with no argument after Error must restore Info.
            logger.ConfigLoggingLevel("error");
            logger.ConfigLoggingLevel();
            Assert.Equal(Level.Info, root.Level);

            var memory = new MemoryAppender();
            root.AddAppender(memory);
            // Messages render as JSON, with a data member only when data is passed; the Debug line
            // is dropped at Info level.
            logger.Info("with data", new { call = 1 });
            logger.Error("without data");
            logger.Debug("below the level");
            root.RemoveAppender(memory);
            Assert.Equal(new[] { "{\"message\":\"with data\",\"data\":{\"call\":1}}", "{\"message\":\"without data\"}" },
                memory.GetEvents().Select(e => e.RenderedMessage));

            var expected = Path.Combine(ContextService.ContextService.baseDir, "logs", "tests.log");
            // Deleted first so that File.Exists below proves the moved file received the new line.
            File.Delete(expected);
            logger.ConfigureLogFile("tests.log");
            Assert.Equal(expected, logger.GetLogFileLocation());
            logger.Info("moved");
            Assert.True(File.Exists(expected));
        }

        private static object[] WaitFor(ConcurrentQueue<object> received, int count)
        {
            // Waits at most 50 × 100 ms = 5 s, then asserts the exact count, so extra reports fail
            // the test too.
            for (int i = 0; i < 50 && received.Count < count; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(count, received.Count);
            return received.ToArray();
        }

        private class ServiceDouble : IHelperSensing
        {
            public readonly ConcurrentQueue<object> Events = new ConcurrentQueue<object>();
            public readonly ConcurrentQueue<object> Errors = new ConcurrentQueue<object>();

            /// <summary>
            /// Left empty so no real service is contacted.
            /// </summary>
            public void ConnectToService()
            {
            }

            public void OnError(object state)
            {
                Errors.Enqueue(state);
            }

            public void OnEvent(object item)
            {
                Events.Enqueue(item);
            }
        }
    }
}
