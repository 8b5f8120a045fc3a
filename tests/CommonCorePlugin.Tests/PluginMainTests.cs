/*
 * Tests that drive PluginMain against a StandInApplication and a StandInLogger, both writing to
 * one shared StringWriter. xUnit builds a new instance of this class for each test, so every test
 * starts with a fresh application, plugin and empty output. States() reads the output and then
 * clears it, so each assertion sees only the lines written since the previous call. Most tests
 * assert on the exact sequence of state lines the plugin causes.
 */
using ModuleShared;
using ModuleShared.Web;
using CommonCorePlugin;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CommonCorePlugin.Tests
{
    public class PluginMainTests
    {
        private readonly StringWriter output = new StringWriter();
        private readonly StandInApplication app;
        private readonly PluginMain plugin;

        public PluginMainTests()
        {
            app = new StandInApplication(output);
            plugin = new PluginMain(app, new StandInLogger(output));
        }

        /// <summary>
        /// Splits on newlines and drops empty entries, clears the buffer, and strips only the
        /// "State: " prefix, so console and warning lines stay in the result unchanged.
        /// </summary>
        private string[] States()
        {
            var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            output.GetStringBuilder().Clear();
            return lines.Select(l => l.Replace("State: ", "")).ToArray();
        }

        [Fact]
        public void InitHandsOnWebMethods()
        {
            plugin.Init(out WebMethodsBase api);

            Assert.IsType<WebMethods>(api);
        }

        [Fact]
        public async Task UpdateAndRestartRestartsOnlyWhatWasRunning()
        {
            app.Start();
            await plugin.UpdateAndRestart();
            // Running comes from app.Start; the plugin then causes None, Updating and None, and
            // Running again only because the application was running before.
            Assert.Equal(new[] { "Running", "None", "Updating", "None", "Running" }, States());

            app.Stop();
            await plugin.UpdateAndRestart();
            // The first None is from app.Stop; with the application already stopped, the update
            // still emits None, Updating, None, but nothing restarts it.
            Assert.Equal(new[] { "None", "None", "Updating", "None" }, States());
        }

        [Fact]
        public void RestartAndStopIfEmptyWaitForNoUsers()
        {
            app.Start();
            app.Join("alice");
            States();
            plugin.RestartIfEmpty();
            plugin.StopIfEmpty();
            // While one user is present, neither call changes the state, so nothing new is
            // written.
            Assert.Empty(States());

            app.Leave("alice");
            plugin.RestartIfEmpty();
            Assert.Equal(new[] { "None", "Running" }, States());
            plugin.StopIfEmpty();
            Assert.Equal(ApplicationState.None, app.State);
        }

        [Fact]
        public async Task ScheduleEmptyUpdateWaitsForTheLastUserUnlessStopped()
        {
            // With no users and the application not running, the update happens at once.
            await plugin.ScheduleEmptyUpdate();
            Assert.Equal(new[] { "None", "Updating", "None" }, States());

            app.Start();
            app.Join("alice");
            app.Join("bob");
            await plugin.ScheduleEmptyUpdate();
            app.Leave("alice");
            // Only the Running from app.Start at the top of this block is written, so the update
            // still waits while bob is present.
            Assert.Equal(new[] { "Running" }, States());
            app.Leave("bob");
            Assert.Equal(new[] { "None", "Updating", "None", "Running" }, States());

            app.Join("alice");
            await plugin.ScheduleEmptyUpdate();
            app.Stop();
            app.Leave("alice");
            // Only the None from app.Stop appears, so a scheduled update is dropped once the
            // application is stopped before the last user leaves.
            Assert.Equal(new[] { "None" }, States());
        }

        [Theory]
        [InlineData("abc", PluginMain.IfOperators.Equals, "abc", TaskState.Completed)]
        [InlineData("abc", PluginMain.IfOperators.DoesNotContain, "b", TaskState.Failed)]
        [InlineData("3", PluginMain.IfOperators.GreaterThan, "2,5", TaskState.Failed)]
        [InlineData("2,5", PluginMain.IfOperators.LessThanOrEqual, "3", TaskState.Failed)]
        [InlineData("ab12", PluginMain.IfOperators.RegexMatch, "^[a-z]+[0-9]+$", TaskState.Completed)]
        public void IfConditionComparesWithEachOperator(string value, PluginMain.IfOperators operation, string compare, TaskState expected)
        {
            // Under this culture "2,5" would read as 2.5, so 3 > 2.5 and 2.5 <= 3 would both
            // complete. The Failed expectations therefore check that the plugin does not parse
            // numbers with the current culture.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            culture.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = culture;

            Assert.Equal(expected, plugin.IfCondition(value, operation, compare).State);
        }

        [Fact]
        public async Task WaitTakesTheSecondsGiven()
        {
            var watch = Stopwatch.StartNew();
            await plugin.Wait(0.3);

            // Allows 10 ms below 300 for timer resolution, and up to 2000 ms for a slow machine.
            Assert.InRange(watch.ElapsedMilliseconds, 290, 2000);
        }

        [Fact]
        public void CommandWithWarningsWarnsAtOnceAndRunsTheCommandLater()
        {
            plugin.CommandWithWarnings(" ", "", "", "", "", "", "stop");
            plugin.CommandWithWarnings("in one hour", "", "", "", "", "", "stop");

            // Waits up to five seconds for the first output, then 200 ms more so that any extra
            // line would also appear. The exact comparison then shows that a blank warning writes
            // nothing and that "stop" has not run yet.
            Assert.True(SpinWait.SpinUntil(() => output.ToString().Length > 0, 5000));
            Thread.Sleep(200);
            Assert.Equal("Console: in one hour" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void SendWakeOnLanSendsTheMagicPacket()
        {
            // Port 0 lets the system choose a free port. The timeout makes Receive throw instead
            // of hanging if no packet arrives.
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            receiver.Client.ReceiveTimeout = 5000;
            plugin.WakeOnLanTarget = (IPEndPoint)receiver.Client.LocalEndPoint;

            plugin.SendWakeOnLan("01-23-45-67-89-AB");
            IPEndPoint sender = null;
            var packet = receiver.Receive(ref sender);
            byte[] mac = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB };
            // A magic packet is 6 bytes of 0xFF followed by the MAC address 16 times: 6 + 16 × 6 =
            // 102 bytes, so Take(102) ignores any bytes that follow.
            var expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(b => b));
            Assert.Equal(expected, packet.Take(102));

            // Non-hex digits must produce a warning line rather than an exception escaping the
            // call.
            plugin.SendWakeOnLan("zz-zz-zz-zz-zz-zz");
            Assert.StartsWith("Warning: Failed to send WOL packet to zz-zz-zz-zz-zz-zz", output.ToString());
        }
    }
}
