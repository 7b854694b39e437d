using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using NLog;
using NLog.Targets;

namespace ModbusTool.Models
{
    /// <summary>
    /// A NLog target that writes log messages into a WPF RichTextBox.
    /// </summary>
    [Target("RichTextBox")]
    public class WpfRichTextBoxTarget : TargetWithLayout
    {
        private readonly RichTextBox mTextBox;

        /// <summary>
        /// Counts the lines currently held, up to mMaxLines.
        /// </summary>
        private int mLineCount;

        private readonly int mMaxLines;

        /// <summary>
        /// Initializes a new instance of the <see cref="WpfRichTextBoxTarget" /> class.
        /// Creates a new instance of NLog Target that appends log events to the specified RichTextBox.
        /// </summary>
        /// <param name="textBox">The RichTextBox to use as log output.</param>
        public WpfRichTextBoxTarget(RichTextBox textBox)
        {
            // The cap is fixed at 1000 lines; a value of 0 or below would turn trimming off.
            mMaxLines = 1000;
            mTextBox = textBox;
        }

        /// <summary>
        /// Must override, LoggingConfigurationParser gets an warning in log ("No Rendering Support for ... NLog.LogEventInfo").
        /// https://stackoverflow.com/questions/51334225/nlog-no-rendering-support-for-nlog-logeventinfo
        /// </summary>
        /// <param name="logEvent">Log event.</param>
        protected override void Write(LogEventInfo logEvent)
        {
            // Without an Application there is no dispatcher to reach the control, so the message
            // is dropped silently.
            if (Application.Current == null)
            {
                // Unable to write to log -> no primary thread / dispatcher for Application.Current
                return;
            }

            // The layout is rendered on the logging thread, before any switch to the UI thread.
            string logMessage = Layout.Render(logEvent);
            // The RichTextBox may only be touched on its dispatcher thread; Invoke blocks the
            // logging thread until the text is appended.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // If called from another thread in primary-threads list
                Application.Current.Dispatcher.Invoke(() => SendTheMessageToRichTextBox(logMessage)); // Invoke means BeginInvoke + dispatcher.Wait
            }
            else
            {
                // If called from primary thread
                SendTheMessageToRichTextBox(logMessage);
            }
        }

        private void SendTheMessageToRichTextBox(string logMessage)
        {
            // Trimming depends on every appended line producing a '\n' in the document text.
            mTextBox.AppendText(logMessage + '\r');
            if (mMaxLines > 0)
            {
                mLineCount++;
                if (mLineCount > mMaxLines)
                {
                    // Once past the cap, each new message removes the first line, so the count
                    // stays at mMaxLines. If no '\n' is found, IndexOf returns -1, nothing is
                    // removed, and the count still drops.
                    var tr = new TextRange(mTextBox.Document.ContentStart, mTextBox.Document.ContentEnd);
                    // Assigning Text replaces the whole document with plain text on every trim.
                    tr.Text = tr.Text.Remove(0, tr.Text.IndexOf('\n') + 1);
                    mLineCount--;
                }
            }
        }
    }
}
