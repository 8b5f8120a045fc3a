// Example start: does the AMP host's part, loading CommonCorePlugin and running its scheduled tasks from standard input.
using ModuleShared;
using ModuleShared.Web;
using CommonCorePlugin;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Handles one command per input line until input ends. A blank or unknown line only prints
        /// a message, and a failing task prints its error, so neither ends the loop.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var app = new StandInApplication(Console.Out);
            var plugin = new PluginMain(app, new StandInLogger(Console.Out));
            if (args.Length > 0)
            {
                plugin.WakeOnLanTarget = IPEndPoint.Parse(args[0]);
            }
            plugin.Init(out WebMethodsBase api);

            // Only public methods that carry ScheduleableTaskAttribute become commands, and a
            // command is matched by exact, case-sensitive method name.
            var tasks = typeof(PluginMain).GetMethods().Where(m => m.GetCustomAttribute<ScheduleableTaskAttribute>() != null).ToList();
            foreach (var task in tasks)
            {
                Console.WriteLine($"{task.Name}: {task.GetCustomAttribute<ScheduleableTaskAttribute>().Description}");
            }

            app.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits on whitespace but keeps a double-quoted run as one word without its
                // quotes: IfCondition "a b" Equals "a b" gives four words, the second and fourth
                // being a b.
                var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
                if (words.Length == 2 && words[0] == "join")
                {
                    app.Join(words[1]);
                    continue;
                }
                if (words.Length == 2 && words[0] == "leave")
                {
                    app.Leave(words[1]);
                    continue;
                }
                // An empty line gives no words, so FirstOrDefault yields null, no method matches,
                // and the line is reported as unknown.
                var method = tasks.FirstOrDefault(m => m.Name == words.FirstOrDefault());
                if (method == null)
                {
                    Console.WriteLine($"Unknown task: {line}");
                    continue;
                }

                try
                {
                    var parameters = method.GetParameters();
                    if (words.Length - 1 != parameters.Length)
                    {
                        throw new ArgumentException($"{method.Name} takes {parameters.Length} arguments");
                    }
                    var result = method.Invoke(plugin, parameters.Select((p, i) => Convert(words[i + 1], p.ParameterType)).ToArray());
                    // An async task is awaited so that its output appears before the next line is
                    // read. A returned RunningTask is printed with the state it has when returned.
                    if (result is Task running)
                    {
                        await running;
                    }
                    if (result is RunningTask outcome)
                    {
                        Console.WriteLine($"{method.Name}: {outcome.State} ({outcome.Reason})");
                    }
                }
                catch (Exception ex)
                {
                    // Invoke wraps an exception thrown by the method in TargetInvocationException,
                    // so the inner message is shown. Count errors and faults of the awaited task
                    // arrive unwrapped.
                    Console.WriteLine($"{method.Name} failed: {(ex as TargetInvocationException)?.InnerException.Message ?? ex.Message}");
                }
            }
        }

        /// <summary>
        /// Uses the invariant culture for double, so 2.5 parses alike under any locale. Enums are
        /// parsed by member name, case-sensitive. Every other type gets the raw string.
        /// </summary>
        private static object Convert(string text, Type type)
        {
            if (type == typeof(double))
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            return type.IsEnum ? Enum.Parse(type, text) : text;
        }
    }
}
