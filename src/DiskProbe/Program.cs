/*
 * Reads the command line into Options before any window opens, and a malformed command line ends
 * the program with a warning box that repeats the usage text. Otherwise the parsed options go to
 * the main form. Parse stops at the first error, and the options read before it stay filled in.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace DiskProbe
{
    internal static class Program
    {
        /// <summary>
        /// Options that take the next argument as their value; /demo is the only one that stands
        /// alone.
        /// </summary>
        private static readonly string[] Valued = { "/file", "/drive", "/tab", "/run", "/report", "/history" };
        private static readonly string[] Steps = { "quick", "full", "bench", "longbench", "refresh", "whole" };

        private const string Usage =
            "DiskProbe [/demo] [/file PATH] [/drive N] [/tab N] [/run STEP,STEP...] [/report PATH] [/history DIR]\r\n\r\n" +
            "/demo         three simulated drives\r\n" +
            "/file PATH    test an image file as a drive\r\n" +
            "/drive N      select drive N of the list (from 0)\r\n" +
            "/tab N        open tab N (from 0)\r\n" +
            "/run STEPS    run quick, full, bench, longbench, refresh, whole in turn\r\n" +
            "/report PATH  write the report after the runs and close\r\n" +
            "/history DIR  keep the history in DIR";

        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var opt = Parse(args, out string error);
            if (error.Length > 0)
            {
                MessageBox.Show(error + "\r\n\r\n" + Usage, "DiskProbe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Application.Run(new MainForm(opt));
        }

        /// <summary>Reads the command line into Options; error is "" or what was wrong with it.</summary>
        internal static Options Parse(string[] args, out string error)
        {
            var opt = new Options();
            error = "";
            // The loop condition ends parsing as soon as error is set, including errors set inside
            // the switch or the /run loop, where break only leaves the inner statement.
            for (int i = 0; i < args.Length && error.Length == 0; i++)
            {
                // Option names match in any case, but the messages quote them as typed.
                string name = args[i].ToLowerInvariant();
                if (name == "/demo") { opt.Demo = true; continue; }
                if (!Valued.Contains(name)) { error = "Unknown option: " + args[i] + "."; break; }
                if (i + 1 >= args.Length) { error = "The option " + args[i] + " needs a value."; break; }
                // Consumes the value, so the loop continues after it.
                string value = args[++i];
                switch (name)
                {
                    case "/file": opt.File = value; break;
                    case "/report": opt.Report = value; break;
                    // Besides storing the folder, this sets History.FolderOverride while parsing.
                    case "/history": opt.History = value; History.FolderOverride = value; break;
                    case "/drive":
                    case "/tab":
                        // A negative or non-numeric value is refused: "/tab -1" gives an error,
                        // "/tab 07" gives 7.
                        if (!int.TryParse(value, out int n) || n < 0) { error = "The option " + args[i - 1] + " needs a number, not " + value + "."; break; }
                        if (name == "/drive") opt.Drive = n; else opt.Tab = n;
                        break;
                    case "/run":
                        // Steps split on commas with empty entries dropped and spaces trimmed:
                        // "quick,, Bench" adds "quick" and "bench". A repeated /run appends to the
                        // list.
                        foreach (string s in value.ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!Steps.Contains(s.Trim())) { error = "Unknown step for /run: " + s + "."; break; }
                            opt.Run.Add(s.Trim());
                        }
                        break;
                }
            }
            return opt;
        }
    }
}
