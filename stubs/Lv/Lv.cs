// Stand-in for the helper library Lv: only the members the plug-ins call, written from their callers.
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Lv
{
    public static class IO
    {
        /// <summary>Writes the text to the file in that encoding, without a byte-order mark.</summary>
        public static void SaveFile(string path, string text, Encoding encoding)
        {
            File.WriteAllBytes(path, encoding.GetBytes(text));
        }
    }

    public static class Process
    {
        /// <summary>
        /// Runs the program hidden in workDir ("": no folder of its own), waits for it and answers
        /// its standard output read in that encoding.
        /// </summary>
        public static string StartProcess(string fileName, string workDir, string arguments, ProcessWindowStyle windowStyle, Encoding encoding)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = windowStyle;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = encoding;
            // MONO_IOMAP maps backslashes in the program's path, not in its working folder.
            info.WorkingDirectory = workDir.Replace('\\', Path.DirectorySeparatorChar);
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    public static class CheckInput
    {
        /// <summary>Whether the text is a whole number that fits an int.</summary>
        public static bool IsNum(string text)
        {
            int number;
            return int.TryParse(text, out number);
        }
    }
}

namespace Lv.UI
{
    /// <summary>The small clickable picture that opens the host's variable picker.</summary>
    public class Select : Control
    {
        public Select()
        {
            Cursor = Cursors.Hand;
        }
    }
}
