/*
 * Appends timestamped lines to a log file that the registry names. Every level method funnels into
 * Message, which reads LogEnabled and LogFile on each call from the parent of the application's
 * per-user registry key, so changes apply without a restart. Nothing is written when LogEnabled is
 * missing or not above zero, or when LogFile is absent. Every exception inside Message is
 * swallowed, so a logging failure never reaches the caller.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Renredex.SignForElo.Client.DesktopSigner.ui;

namespace Renredex.SignForElo.Client.DesktopSigner
{
    public class Logger
    {
        public enum MessageType
        {
            Info,
            Warning,
            Error,
            Debug
        }

        public static void Error(string message)
        {
            Error(message, null);
        }

        public static void Error(string message, Exception e)
        {
            Message(message, MessageType.Error, e);
        }

        public static void Warning(string message)
        {
            Warning(message, null);
        }

        public static void Warning(string message, Exception e)
        {
            Message(message, MessageType.Warning, e);
        }

        public static void Info(string message)
        {
            Info(message, null);
        }

        public static void Info(string message, Exception e)
        {
            Message(message, MessageType.Info, e);
        }

        public static void Debug(string message)
        {
            Debug(message, null);
        }

        public static void Debug(string message, Exception e)
        {
            Message(message, MessageType.Debug, e);
        }

        private static void Message(string message, MessageType messageType, Exception e)
        {
            try
            {
                // A missing value defaults to 0. A stored value that is not an integer makes the
                // cast throw, and the catch then leaves logging off.
                int? isLogEnabled = (int?)DesktopHelper.GetParent(Application.UserAppDataRegistry).GetValue("LogEnabled", 0);
				if (isLogEnabled > 0)
				{
                    string logFile = (string)DesktopHelper.GetParent(Application.UserAppDataRegistry).GetValue("LogFile");
                    if (logFile != null)
                    {
                        // Each line holds a round-trip timestamp, the level name, the message and,
                        // after a space, the exception's full text. All four levels are written
                        // alike, with no level filter.
                        string m = DateTime.Now.ToString("O") + " " + messageType.ToString() + ": " + message + (e != null ? " " + e : "") + Environment.NewLine;
                        File.AppendAllText(logFile, m);
                    }
                }
            }
            catch { }
        }
    }
}
