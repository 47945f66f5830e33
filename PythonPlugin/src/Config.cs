/*
 * Action settings read from JSON: the script file name and the names of the input variables.
 */
using System.Collections.Generic;

namespace PythonPlugin
{
    public class Config
    {
        public int FileType;
        public string FileName = "";
        public List<string> VarList = new List<string>();
    }
}
