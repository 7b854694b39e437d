using NLog.Config;
using NLog.Targets;
using NLog;
using ModbusTool.Models;
using System.Text;
using System.Windows.Controls;
using System;
using System.IO;
using System.Net.NetworkInformation;

namespace ModbusTool
{
    /// <summary>
    /// Static wrapper around one NLog logger. The static constructor configures the debugger and
    /// file targets before the first write.
    /// </summary>
    public static class Log
    {
        private static readonly Logger mLogger;
        private static WpfRichTextBoxTarget? mWpfTarget;

        // Static Constructor
        static Log()
        {
            mLogger = LogManager.GetCurrentClassLogger();

            // Configures NLog to write log messages to the Debugger and a file
            var config = new LoggingConfiguration();

            // Debug Target
            var debugTarget = new DebuggerTarget();
            config.AddTarget("debug", debugTarget);

            // File Target
            var fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);

            // Set the layout style of timestamp in message
            debugTarget.Layout = "${date:format=HH\\:mm\\:ss.fff} ${message}";

            // Log file should be located in same directory as the application file (notice ${basedir})
            fileTarget.FileName = "${basedir}/file.txt";

            // Set the layout style of timestamp in message
            fileTarget.Layout = debugTarget.Layout;

            // Debug rule
            var debugRule = new LoggingRule("*", LogLevel.Debug, debugTarget);
            // Both rules take Debug and above from every logger name, so each message goes to the
            // debugger output and to file.txt beside the executable.
            config.LoggingRules.Add(debugRule);

            // File rule
            var fileRule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(fileRule);

            // Apply the configuration that was just set up
            LogManager.Configuration = config;
        }

        // Log debug message.
        public static void WriteDebug(string text)
        {
            mLogger.Debug(text);
        }

        // Log raw transmitted data.
        public static void WriteRawTxData(byte[] logBytes)
        {
            StringBuilder text = new StringBuilder();

            text.Append("Tx ");

             // log the data
             if (logBytes != null)
            {
                int startIndex = 0;
                int length = logBytes.Length - startIndex;

                // Output is "Tx ", then each byte as two hex digits and a space. An extra space
                // follows every 8th byte, and an indented new line follows every 16th byte.
                // Example: 01 03 00 gives "Tx 01 03 00 ". A null array logs only "Tx ".
                for (int i = startIndex; i < length;)
                {
                    text.Append(logBytes[i].ToString("X2"));
                    text.Append(" ");

                    ++i;

                    if (i % 8 == 0)
                    {
                        text.Append(" ");
                    }

                    // The i < length test stops a trailing line break when the last byte fills a
                    // 16-byte row.
                    if (i % 16 == 0 && i < length)
                    {
                        text.Append(Environment.NewLine + "\t\t\t\t\t\t\t\t");
                    }
                }
            }

            // print the transmitted data
            WriteDebug(text.ToString());
        }


        // .NET logger will be coupled with a WPF textbox with scrolling enabled.
        public static void InitWpfLogger(RichTextBox textBox)
        {
            string layout = "${date:format=HH\\:mm\\:ss.fff} ${message}";

            mWpfTarget = new WpfRichTextBoxTarget(textBox);
            mWpfTarget.Layout = layout;

            NLog.LogManager.Configuration.AddTarget("wpfTarget", mWpfTarget);
            // Inserting at index 0 puts the WPF rule ahead of the debugger and file rules.
            // ReconfigExistingLoggers is needed because mLogger already exists and would not
            // otherwise see the new rule.
            NLog.LogManager.Configuration.LoggingRules.Insert(0, new NLog.Config.LoggingRule("*", NLog.LogLevel.Debug, mWpfTarget));
            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
