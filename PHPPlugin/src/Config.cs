/*
 * Holds the plugin settings read from JSON: script name and variable names.
 */
using System.Collections.Generic;

namespace PHPPlugin
{
    public class Config
    {
        public int FileType = 0;
        public string FileName = "";
        public List<string> VarList = new List<string>();
    }
}
